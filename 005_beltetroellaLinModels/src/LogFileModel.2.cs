/*
 * Pairs a log file's name with the text shown for it in the interface.
 */
namespace beltetro.ellaLin.Models;

public class LogFileModel
{
    public string FileName { get; set; }
    public string DisplayName { get; set; }
}

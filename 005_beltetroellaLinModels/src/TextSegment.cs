/*
 * One piece of displayed text and whether it is highlighted.
 */
namespace beltetro.ellaLin.Models;

public class TextSegment
{
   public string? Text { get; set; }
   public bool IsHighlighted { get; set; }
}

/*
 * One piece of display text and whether it is shown highlighted.
 */
namespace beltetro.ellaLin.Models;

public class TextSegment
{
    public string Text { get; set; }
    public bool IsHighlighted { get; set; }
}

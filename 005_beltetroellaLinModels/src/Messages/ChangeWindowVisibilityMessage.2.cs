/*
 * Carries the requested window visibility as an immutable flag.
 */
namespace beltetro.ellaLin.Models.Messages;

public class ChangeWindowVisibilityMessage(bool isVisible)
{
    public bool IsVisible { get; } = isVisible;
}

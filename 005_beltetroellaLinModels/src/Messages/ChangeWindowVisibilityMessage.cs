/*
 * Asks subscribers to show or hide the window, as IsVisible says.
 */
namespace beltetro.ellaLin.Models.Messages;

public class ChangeWindowVisibilityMessage
{
    public ChangeWindowVisibilityMessage(bool isVisible)
    {
        IsVisible = isVisible;
    }

    public bool IsVisible { get; }
}

namespace beltetro.ellaLin.Models.Messages;

/// <summary>
/// Sent after the main window was shown or hidden.
/// </summary>
public class WindowVisibilityChangedMessage(bool isVisible)
{
   public bool IsVisible { get; } = isVisible;
}

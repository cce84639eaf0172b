namespace beltetro.ellaLin.Models.Messages;

/// <summary>
/// Sent when the main window gains or loses the focus.
/// </summary>
public class WindowFocusChangedMessage(bool isFocused)
{
   public bool IsFocused { get; } = isFocused;
}

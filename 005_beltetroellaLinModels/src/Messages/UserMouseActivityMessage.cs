namespace beltetro.ellaLin.Models.Messages;

/// <summary>
/// Sent when the user moves the mouse over the window; the type itself is the signal.
/// </summary>
public class UserMouseActivityMessage;

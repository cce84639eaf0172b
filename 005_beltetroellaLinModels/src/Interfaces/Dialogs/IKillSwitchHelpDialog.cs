namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Explains the kill switch.
/// </summary>
public interface IKillSwitchHelpDialog : IDialog<bool>;

namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Asks for the L2TP/PPTP password.
/// </summary>
public interface IL2TpPptpPasswordDialog : IDialog<string>;

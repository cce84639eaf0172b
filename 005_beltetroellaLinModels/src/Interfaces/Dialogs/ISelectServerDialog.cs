namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Asks the user to select a server first.
/// </summary>
public interface ISelectServerDialog : IDialog<bool>;

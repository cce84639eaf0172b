namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Tells that no account has the e-mail entered.
/// </summary>
public interface INotFoundEmailDialog : IDialog<bool>;

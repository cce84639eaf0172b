namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Tells that a new version is available.
/// </summary>
public interface IUpdateAvailableDialog : IDialog<bool>;

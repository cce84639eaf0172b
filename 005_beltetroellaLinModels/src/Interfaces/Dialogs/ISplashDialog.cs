namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// The splash shown while the program starts.
/// </summary>
public interface ISplashDialog : IDialog<bool>;

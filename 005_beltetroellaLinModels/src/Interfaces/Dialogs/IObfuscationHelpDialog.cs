namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Explains obfuscation.
/// </summary>
public interface IObfuscationHelpDialog : IDialog<bool>;

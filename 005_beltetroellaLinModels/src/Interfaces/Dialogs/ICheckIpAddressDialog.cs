namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Checks and shows the current IP address.
/// </summary>
public interface ICheckIpAddressDialog : IDialog<bool>;

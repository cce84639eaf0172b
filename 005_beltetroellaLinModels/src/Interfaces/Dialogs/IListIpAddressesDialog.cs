namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Lists the IP addresses to change to.
/// </summary>
public interface IListIpAddressesDialog : IDialog<bool>;

namespace beltetro.ellaLin.ViewModels;

/// <summary>
/// Sections of the VPN settings page; the view's command parameters name them.
/// </summary>
public enum VpnProxyPage
{
    General,
    Additional,
    IKEV2,
    L2TP,
    Automation,
    Proxy,
    Routes,
    SplitTunneling
}

namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Prepares the config files of the VPN clients.
/// </summary>
public interface IVpnConfigService
{
   bool IsReady { get; }
   string? LastOpenVpnEndpoint { get; }
}

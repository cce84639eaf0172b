namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Which request a RequestRetryAttemptMessage reports on. IpLookup stands for the same value as
/// IpInfo, and GetApiToken for PrimaryNetwork: the authorization over the tunnel that gets the API
/// token, which VpnConnectService sends and the change-IP dialog shows.
/// </summary>
public enum RequestRetryType
{
   None = 0,
   PrimaryNetwork,
   IpInfo,

   GetApiToken = PrimaryNetwork,
   IpLookup = IpInfo
}

namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Which request a RequestRetryAttemptMessage reports on. IpLookup stands for the same value as
/// IpInfo.
/// </summary>
public enum RequestRetryType
{
   None = 0,
   PrimaryNetwork,
   GetApiToken,
   IpInfo,

   IpLookup = IpInfo
}

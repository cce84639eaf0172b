/*
 * Carries country name, IP address and IP info; State can only be set by initializer and otherwise
 * holds the enum's default.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class IpReceivedMessage(string countryName, string ipAddress, IpInfo ipInfo)
{
    public string CountryName { get; } = countryName;
    public string IpAddress { get; } = ipAddress;
    public IpReceivedState State { get; init; }
    public IpInfo IpInfo { get; init; } = ipInfo;
}

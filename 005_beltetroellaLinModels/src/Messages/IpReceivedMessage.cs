/*
 * Carries a received country name, IP address and optional IP details.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class IpReceivedMessage
{
    public IpReceivedMessage(string countryName, string ipAddress, IpInfo? ipInfo)
    {
        CountryName = countryName;
        IpAddress = ipAddress;
        IpInfo = ipInfo;
    }

    public string CountryName { get; }

    public string IpAddress { get; }

    /// <summary>
    /// The constructor does not set this, so it keeps the enum default unless an initializer sets
    /// it.
    /// </summary>
    public IpReceivedState State { get; init; }

    public IpInfo? IpInfo { get; init; }
}

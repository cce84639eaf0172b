/*
 * Holds an IP lookup result; the constructor fixes every value except CountryName, which can still
 * be set later.
 */
namespace beltetro.ellaLin.Models;

public class IpInfo
{
    public IpInfo(string ip, string countryCode, string countryName, string ipAddress)
    {
        Ip = ip;
        CountryCode = countryCode;
        CountryName = countryName;
        IpAddress = ipAddress;
    }

    public string Ip { get; }
    public string CountryCode { get; }
    public string CountryName { get; set; }
    public string IpAddress { get; }
}

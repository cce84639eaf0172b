/*
 * IP lookup result built from primary-constructor values, where only CountryName can change
 * afterwards.
 */
namespace beltetro.ellaLin.Models;

public class IpInfo(string ip, string countryCode, string countryName, string ipAddress)
{
   public string Ip { get; } = ip;
   public string CountryCode { get; } = countryCode;
   public string CountryName { get; set; } = countryName;
   public string IpAddress { get; } = ipAddress;
}

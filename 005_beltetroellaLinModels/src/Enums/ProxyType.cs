namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Kind of the user's proxy; the "ProxyType" setting stores it as a byte, which the proxy page
/// also uses as the index into its list (HTTP, SOCKS5).
/// </summary>
public enum ProxyType : byte
{
   Http = 0,
   Socks5,
   Socks4
}

namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Kind of the user's proxy; the "ProxyType" setting stores it as a byte.
/// </summary>
public enum ProxyType : byte
{
   Http = 0,
   Socks4,
   Socks5
}

// Stand-in for the MihaZupan.HttpToSocks5Proxy package (not served here): an IWebProxy for a SOCKS5
// server that hands the work to .NET's own socks5:// proxy support in HttpClient.
using System.Net;

namespace MihaZupan;

public class HttpToSocks5Proxy : IWebProxy
{
    // HttpClient reads GetProxy and Credentials from this proxy and speaks SOCKS5 itself, with the
    // credentials' user name and password when they are set.
    private readonly WebProxy _proxy;

    public HttpToSocks5Proxy(string socks5Hostname, int socks5Port)
    {
        _proxy = new WebProxy(new UriBuilder("socks5", socks5Hostname, socks5Port).Uri);
    }

    public ICredentials? Credentials
    {
        get => _proxy.Credentials;
        set => _proxy.Credentials = value;
    }

    public Uri? GetProxy(Uri destination) => _proxy.GetProxy(destination);

    public bool IsBypassed(Uri host) => _proxy.IsBypassed(host);

    /// <summary>
    /// No relay server runs in this process (HttpClient connects to the SOCKS5 server itself), so
    /// there is nothing to stop.
    /// </summary>
    public void StopInternalServer()
    {
    }
}

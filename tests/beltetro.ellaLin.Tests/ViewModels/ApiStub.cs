using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Tests.CoreVpn;

namespace beltetro.ellaLin.Tests.ViewModels;

/// <summary>
/// The account API on a 127.0.0.1 listener; the ApiDomain setting points the app at it. Each
/// request is kept as its path and form body, and answered by Reply.
/// </summary>
internal sealed class ApiStub : IDisposable
{
    private readonly HttpListener _listener = new();

    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

    public Func<string, string> Reply { get; set; } = _ => "OK";

    public ApiStub()
    {
        CoreVpnSetup.Ensure();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(url);
        _listener.Start();
        CoreVpnSetup.Set(SettingKeys.ApiDomain, url.TrimEnd('/'));
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var path = context.Request.Url!.PathAndQuery;
            Requests.Enqueue((path, Uri.UnescapeDataString(await reader.ReadToEndAsync())));
            var body = System.Text.Encoding.UTF8.GetBytes(Reply(path));
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

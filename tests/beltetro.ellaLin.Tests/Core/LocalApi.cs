using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using beltetro.ellaLin.Tests.CoreVpn;

namespace beltetro.ellaLin.Tests.Core;

/// <summary>
/// An HTTP/1.1 API on 127.0.0.1 that the "ApiDomain" setting points at while it lives, one
/// request a connection. Requests are kept as "METHOD path body"; the test's answer gives status
/// and body, or null to drop the connection in the middle of the answer.
/// </summary>
internal sealed class LocalApi : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<string, (int Status, string Body)?> _answer;

    public readonly ConcurrentQueue<string> Requests = new();

    public LocalApi(Func<string, (int Status, string Body)?> answer)
    {
        _answer = answer;
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        _ = Task.Run(ServeAsync);
        CoreVpnSetup.Set("ApiDomain", Url);
    }

    public string Url { get; }

    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }

            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (await reader.ReadLineAsync())!.Split(' ');
                var length = 0;
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..]);
                }

                var body = new char[length];
                if (length > 0) await reader.ReadBlockAsync(body);
                Requests.Enqueue($"{request[0]} {request[1]} {new string(body)}".TrimEnd());
                // A dropped answer promises a body and closes the connection without it.
                var answer = _answer(request[1]);
                var content = Encoding.UTF8.GetBytes(answer?.Body ?? string.Empty);
                var head = $"HTTP/1.1 {answer?.Status ?? 200} Answer\r\nContent-Length: {(answer == null ? 100 : content.Length)}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(content).ToArray());
            }
        }
    }

    public void Dispose() => _listener.Stop();
}

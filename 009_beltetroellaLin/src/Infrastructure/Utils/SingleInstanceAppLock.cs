/*
 * Decides whether this process may run as the only instance by probing a loopback TCP port stored
 * in settings.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using beltetro.ellaLin.Infrastructure.Utils;

namespace beltetro.ellaLin.Infrastructure.Utils;

internal sealed class SingleInstanceAppLock
{
    public bool TryAcquireExclusiveLock(string[] args)
    {
        Thread.Sleep(200);

        bool isPortApply = Properties.Settings.Default.TcpPort == 0;

        // A stored port of 0 leaves nothing to probe, so this instance proceeds.
        if (isPortApply) return true;

        try
        {
            SendSocketCommand("activate");
            // A successful connect means another instance is listening; it receives "activate" and
            // this one yields, while a refused connection throws SocketException and lets this one
            // run.
            return false;
        }
        catch (SocketException)
        {
            return true;
        }
    }

    public static void SendSocketCommand(string command)
    {
        ushort port = Properties.Settings.Default.TcpPort;

        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);

        using var stream = client.GetStream();
        using var writer = new StreamWriter(stream, Encoding.UTF8);
        writer.WriteLine(command);
        writer.Flush();
    }
}

/*
 * Detects an already running instance by connecting to a loopback TCP port taken from settings.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using beltetro.ellaLin.Properties;

namespace beltetro.ellaLin.Infrastructure.Utils
{
    internal sealed class SingleInstanceAppLock
    {
        public bool TryAcquireExclusiveLock(string[] args)
        {
            // A successful connection means another instance is listening, so that instance is
            // sent "activate" and this one should not continue. A SocketException, such as a
            // refused connection, means no instance is running. Other exceptions propagate.
            try
            {
                SendSocketCommand("activate");
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        public static void SendSocketCommand(string command)
        {
            ushort port = Settings.Default.TcpPort;

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            using var stream = client.GetStream();
            using var writer = new StreamWriter(stream, Encoding.UTF8);

            writer.WriteLine(command);
            writer.Flush();
        }
    }
}

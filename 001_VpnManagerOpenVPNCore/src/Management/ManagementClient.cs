using System.Net;
using System.Net.Sockets;
using System.Text;
using VpnManager.Abstracts.Entities;
using VpnManager.OpenVPN.Infrastructure;

namespace VpnManager.OpenVPN.Core.Management
{
    /// <summary>
    /// Client of the management interface that openvpn.exe opens on a TCP port: a line protocol
    /// with commands one per line, replies "SUCCESS: ..." / "ERROR: ..." (or lines up to "END"),
    /// and notifications starting with '>' (">STATE:", ">BYTECOUNT:", ...).
    /// </summary>
    public class ManagementClient
    {
        private const int ConnectAttempts = 50;
        private const int ConnectRetryDelayMs = 200;

        private readonly object _sync = new object();
        // Notification settings by command word ("state", "bytecount"): sent again on every new
        // connection, so openvpn.exe keeps reporting after a reconnect, and a setting made before
        // the connection exists is not lost.
        private readonly Dictionary<string, string> _notificationCommands = new Dictionary<string, string>();
        private TcpClient? _tcpClient;
        private NetworkStream? _stream;

        public event EventHandler<ResponseEventArgs<OpenVpnState>>? StateReceived;
        public event EventHandler<BytesResponseEventArgs>? BytesReceived;

        /// <summary>
        /// Raised when openvpn.exe closes the connection or it breaks; not after <see cref="Disconnect"/>.
        /// </summary>
        public event EventHandler? ClientDisconnected;

        public bool IsManagementSocketReady
        {
            get
            {
                lock (_sync)
                {
                    return _tcpClient?.Connected == true;
                }
            }
        }

        /// <summary>
        /// Connects to the management endpoint, trying again while openvpn.exe has not opened it
        /// yet (50 tries, 200 ms apart). An open connection is kept unless <paramref name="reconnect"/>
        /// is true, which closes it first.
        /// </summary>
        public async Task ConnectAsync(IPEndPoint endpoint, bool reconnect = false)
        {
            if (reconnect)
            {
                Disconnect();
            }
            else if (IsManagementSocketReady)
            {
                return;
            }

            for (int attempt = 0; attempt < ConnectAttempts; attempt++)
            {
                var tcpClient = new TcpClient(endpoint.AddressFamily);
                try
                {
                    await tcpClient.ConnectAsync(endpoint.Address, endpoint.Port);
                }
                catch (SocketException)
                {
                    tcpClient.Dispose();
                    await Task.Delay(ConnectRetryDelayMs);
                    continue;
                }

                string[] notificationCommands;
                lock (_sync)
                {
                    _tcpClient = tcpClient;
                    _stream = tcpClient.GetStream();
                    notificationCommands = _notificationCommands.Values.ToArray();
                }

                _ = Task.Run(() => ReadAsync(tcpClient));
                foreach (string command in notificationCommands)
                {
                    SendCommand(command);
                }

                return;
            }
        }

        /// <summary>
        /// Writes one command line. Nothing is sent when the token is cancelled or no connection
        /// is open; a failed write throws.
        /// </summary>
        public void SendCommand(string command, CancellationToken? token = null)
        {
            if (token?.IsCancellationRequested == true)
            {
                return;
            }

            byte[] line = Encoding.ASCII.GetBytes(command + "\n");
            lock (_sync)
            {
                if (command is "state on" or "state off" || command.StartsWith("bytecount ", StringComparison.Ordinal))
                {
                    _notificationCommands[command.Split(' ')[0]] = command;
                }

                if (_tcpClient?.Connected != true || _stream == null)
                {
                    return;
                }

                _stream.Write(line, 0, line.Length);
            }
        }

        public void Disconnect()
        {
            lock (_sync)
            {
                _stream = null;
                _tcpClient?.Dispose();
                _tcpClient = null;
            }
        }

        private async Task ReadAsync(TcpClient tcpClient)
        {
            using (var reader = new StreamReader(tcpClient.GetStream(), Encoding.ASCII))
            {
                while (true)
                {
                    string? line;
                    try
                    {
                        line = await reader.ReadLineAsync();
                    }
                    catch (Exception)
                    {
                        line = null;
                    }

                    if (line == null)
                    {
                        break;
                    }

                    try
                    {
                        HandleLine(line);
                    }
                    catch (Exception)
                    {
                        // A failing subscriber must not stop the notifications that follow.
                    }
                }
            }

            bool isCurrentConnection;
            lock (_sync)
            {
                isCurrentConnection = ReferenceEquals(tcpClient, _tcpClient);
                if (isCurrentConnection)
                {
                    _stream = null;
                    _tcpClient = null;
                }
            }

            tcpClient.Dispose();
            if (isCurrentConnection)
            {
                ClientDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ">STATE:time,NAME,..." and the "time,NAME,..." lines of the "state" reply give a state;
        /// ">BYTECOUNT:in,out" gives the bytes received and sent. Other lines carry nothing the
        /// client follows.
        /// </summary>
        private void HandleLine(string line)
        {
            line = line.TrimEnd('\r');
            if (line.StartsWith(">BYTECOUNT:", StringComparison.Ordinal))
            {
                string[] counts = line.Substring(">BYTECOUNT:".Length).Split(',');
                if (counts.Length >= 2 && long.TryParse(counts[0], out long received) && long.TryParse(counts[1], out long sent))
                {
                    BytesReceived?.Invoke(this, new BytesResponseEventArgs(received, sent));
                }

                return;
            }

            if (line.StartsWith(">STATE:", StringComparison.Ordinal))
            {
                line = line.Substring(">STATE:".Length);
            }
            else if (line.Length == 0 || !char.IsDigit(line[0]))
            {
                return;
            }

            string[] fields = line.Split(',');
            if (fields.Length >= 2 && long.TryParse(fields[0], out _) && Enum.TryParse(fields[1], false, out OpenVpnState state)
                && Enum.GetName(state) == fields[1])
            {
                StateReceived?.Invoke(this, new ResponseEventArgs<OpenVpnState>(state));
            }
        }
    }
}

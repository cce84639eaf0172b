/*
 * Drives an openvpn.exe child process and its management socket to carry out the generic VPN
 * client contract. Connect checks that the management endpoint can be bound, prepares the TAP
 * adapter and points the config's dev-node at it, then starts the process with redirected output.
 * It then connects the management client in the background and asks it for state notifications.
 * Management state reports, process exit and management socket loss all feed the locked State
 * property, whose setter raises StateReceived only when the value actually changes. Disconnect
 * prefers a SIGTERM over the management socket and falls back to closing the socket and killing
 * the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;
using VpnManager.OpenVPN.Core.Management;
using VpnManager.OpenVPN.Core.Tap;
using VpnManager.OpenVPN.Infrastructure;

namespace VpnManager.OpenVPN.Core
{
    public class OpenVpnClient : VpnClient<OpenVpnConfig>
    {
        private readonly ManagementClient _managementClient;
        private readonly string _ovpnFolderPath;
        private readonly object _stateLock;

        private Process _ovpnProcess;

        private OpenVpnConfig _config;
        /// <summary>
        /// Null until a Connect gets as far as launching the process; BytesStatsInterval, the
        /// background management start-up and Disconnect all read it later.
        /// </summary>
        private CancellationToken? _connectCancellationToken;

        private VpnState _state;
        private bool _notifyStateChanges;
        /// <summary>
        /// Shared by TAP preparation and the dev-node line, so both name the same adapter; for
        /// example, applicationName "App" gives "App OpenVPN Adapter".
        /// </summary>
        private string _applicationAdapterName;

        public override event EventHandler<VpnState> StateReceived;
        public override event EventHandler<BytesResponseEventArgs> BytesReceived;

        public override VpnState State
        {
            get { lock (_stateLock) return _state; }
            set
            {
                // The handler is copied inside the lock and invoked after it is released, so
                // subscribers run without holding _stateLock.
                EventHandler<VpnState>? handler;
                lock (_stateLock)
                {
                    // Equal values return early, so repeated management reports of the same state
                    // raise no event.
                    if (_state == value) return;
                    _state = value;
                    handler = StateReceived;
                }
                handler?.Invoke(VpnProtocol.None, value);
            }
        }

        public override int BytesStatsInterval
        {
            set
            {
                // Converts milliseconds to whole seconds, rounded up with a floor of 1. For
                // example, 1500 gives ceil(1.5) = 2, 200 gives 1, and 0 or -5 gives 0.
                int intervalSeconds = value <= 0 ? 0 : Math.Max(1, (int)Math.Ceiling(value / 1000.0));
                _managementClient.SendCommand(ManagementCommand.EnableBytecount(intervalSeconds), _connectCancellationToken);
            }
        }

        public OpenVpnClient(string ovpnFolderPath, string applicationName, ILogger? logger = null)
        {
            // The static Logger is attached per instance and detached again in Dispose(bool), so
            // the static delegate stops referencing a disposed client.
            TapAdapterController.Logger += Log;
            _ovpnFolderPath = ovpnFolderPath;
            _applicationAdapterName = $"{applicationName} OpenVPN Adapter";

            _logger = logger;

            _managementClient = new ManagementClient();
            _managementClient.StateReceived += ManagementClient_StateReceived;
            _managementClient.BytesReceived += ManagementClient_BytesReceived;
            _managementClient.ClientDisconnected += ManagementClient_Disconnected;

            _stateLock = new object();
        }

        public override void Connect(OpenVpnConfig config, CancellationToken token)
        {
            // A client that is not Disconnected re-announces its current state to subscribers
            // rather than starting a second process.
            if (State != VpnState.Disconnected)
            {
                StateReceived?.Invoke(VpnProtocol.None, State);
                return;
            }

            // Bails out before the adapter or config file is touched when the endpoint is null or
            // cannot be bound locally.
            if (!IsConnectPossible(config.ManagementEndpoint))
            {
                Log($"Management endpoint {config.ManagementEndpoint.Address} {config.ManagementEndpoint.Port} is invalid or busy.");
                State = VpnState.Disconnected;
                return;
            }

            _config = config;

            try
            {
                // Connecting is published before the TAP and config work. Any exception from
                // either step returns the client to Disconnected without a process being started.
                State = VpnState.Connecting;
                TapAdapterController.PrepareTapAdapter(_ovpnFolderPath, _applicationAdapterName, config.DisplayName);
                PrepareConfigDevNode(config.ConfigFiles.ConfigPath, _applicationAdapterName);
            }
            catch
            {
                State = VpnState.Disconnected;
                return;
            }

            _connectCancellationToken = token;
            // EnableRaisingEvents is needed for Exited to fire, and that event is what finally
            // sets Disconnected after a SIGTERM or a kill.
            _ovpnProcess = new Process
            {
                EnableRaisingEvents = true,
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(_ovpnFolderPath, "openvpn.exe"),
                    Arguments = _config.GetArguments(),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true
                }
            };

            _ovpnProcess.OutputDataReceived += OvpnProcess_OutputReceived;
            _ovpnProcess.ErrorDataReceived += OvpnProcess_OutputReceived;
            _ovpnProcess.Exited += OvpnProcess_Exited;

            Log("Starting openvpn.exe.");
            bool started;
            try
            {
                started = _ovpnProcess.Start();
            }
            catch (Exception ex)
            {
                Log($"openvpn.exe could not be launched: {ex.Message}");
                started = false;
            }

            if (started)
            {
                // The asynchronous line readers must begin after Start; without them,
                // OutputDataReceived and ErrorDataReceived never fire.
                _ovpnProcess.BeginOutputReadLine();
                _ovpnProcess.BeginErrorReadLine();

                // The management connect runs on the thread pool, so Connect returns while the
                // state is still Connecting. From here on, state changes arrive through
                // ManagementClient_StateReceived. The token only prevents the task from starting
                // if it is already cancelled.
                _ = Task.Run(async () =>
                {
                    await _managementClient.ConnectAsync(_config.ManagementEndpoint);
                    _managementClient.SendCommand(ManagementCommand.NotifyStateChanges(true), _connectCancellationToken);
                }, token);

                return;
            }

            Log("Failed to start openvpn.exe.");
            State = VpnState.Disconnected;
        }

        public override void Disconnect()
        {
            if (State == VpnState.Disconnected)
            {
                StateReceived?.Invoke(VpnProtocol.None, State);
                return;
            }

            // Disconnecting is only published when a connect token exists and is not cancelled.
            // With no token, or a cancelled one, the state is left as it is while shutdown goes
            // ahead.
            if (_connectCancellationToken?.IsCancellationRequested == false)
                State = VpnState.Disconnecting;

            try
            {
                // Send signal to shutdown OpenVPN to OpenVPN Management Interface
                if (_managementClient.IsManagementSocketReady)
                {
                    Log("Sending signal SIGTERM to openvpn.exe.");
                    _managementClient.SendCommand("signal SIGTERM");
                }
                else
                    throw new InvalidOperationException();
            }
            catch
            {
                // Reached when the socket is not ready or sending fails. The management link is
                // dropped and the process killed, and OvpnProcess_Exited then moves the state to
                // Disconnected.
                _managementClient.Disconnect();
                ProcessKill();
            }
        }

        public override void RequestState()
        {
            _managementClient.SendCommand("state");
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Errors are swallowed, so Disconnect and Dispose do not throw if the process exits
        /// between the check and Kill.
        /// </summary>
        private void ProcessKill()
        {
            try
            {
                if (IsProcessRunning())
                {
                    Log("Killing openvpn.exe.");
                    _ovpnProcess?.Kill();
                }
            }
            catch { /* Ignored */ }
        }

        /// <summary>
        /// Rewrites the first line that starts with "dev-node" (case-insensitive) to name the
        /// adapter, or appends such a line if none exists. For example, dev-node old becomes
        /// dev-node "App OpenVPN Adapter". Indented lines do not match the prefix.
        /// </summary>
        private void PrepareConfigDevNode(string filePath, string adapterName)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("The specified OpenVPN config file does not exist.", filePath);

            var lines = File.ReadAllLines(filePath);
            bool devNodeFound = false;

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("dev-node", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "dev-node \"" + adapterName + "\"";
                    devNodeFound = true;
                    break;
                }
            }

            if (!devNodeFound)
            {
                // If dev-node is NOT FOUND in .ovpn file ADD it to config
                _logger?.Log($"Adding dev-node \"{adapterName}\" to config...");

                // Ensures the appended line does not join onto an unterminated last line. For
                // example, a file ending in "verb 3" with no newline first gets a line break; an
                // empty file gets no leading blank line.
                bool needsNewLine = lines.Length > 0 && !File.ReadAllText(filePath).EndsWith('\n');
                using var writer = File.AppendText(filePath);
                if (needsNewLine)
                    writer.WriteLine();
                writer.WriteLine("dev-node \"" + adapterName + "\"");
            }
            else
            {
                // Write updated lines back to the config file
                File.WriteAllLines(filePath, lines);
            }
        }

        private void OvpnProcess_Exited(object? sender, EventArgs e)
        {
            try
            {
                // Reading ExitCode can throw, and the finally block makes sure the state still
                // becomes Disconnected.
                if (sender is Process proc)
                {
                    Log($"openvpn.exe exited with code {proc.ExitCode}");
                }
            }
            catch
            {
                Log("openvpn.exe exited (exit code unavailable)");
            }
            finally
            {
                State = VpnState.Disconnected;
            }
        }

        private void OvpnProcess_OutputReceived(object sender, DataReceivedEventArgs e)
        {
            // Process output is written only when a native log file is set; blank lines are
            // dropped and lines are logged without the prefix.
            if (!string.IsNullOrEmpty(_nativeLogFile) && !string.IsNullOrWhiteSpace(e.Data))
                Log(e.Data.Trim(), string.Empty, _nativeLogFile);
        }

        private void ManagementClient_StateReceived(object? sender, Management.ResponseEventArgs<OpenVpnState> args)
        {
            if (State == VpnState.Connected && args.Message == OpenVpnState.RECONNECTING)
                _ = Task.Run(ReconnectingInvokedAsync);

            // The flow continues from the mapped state; because RECONNECTING maps to Connecting, a
            // RECONNECTING report moves a Connected client back to Connecting.
            VpnState newVpnState = args.Message.MapToVpnState();
            VpnState currentState = State;

            // If disconnecting and the new state is still active => disconnect again
            if (currentState == VpnState.Disconnecting && newVpnState.IsActive())
            {
                Disconnect();
                return;
            }

            // Once Disconnected, reports that map to a non-active state are ignored, so a late
            // report cannot move the client off Disconnected.
            if (currentState == VpnState.Disconnected && !newVpnState.IsActive())
            {
                return;
            }

            State = newVpnState;
        }

        private void ManagementClient_Disconnected(object? sender, EventArgs e)
        {
            // Socket loss only matters while the client is active. A dead process means
            // Disconnected; otherwise the socket is reopened with a call that is not awaited, so
            // this handler returns at once.
            if (!State.IsActive()) return;

            if (!IsProcessRunning())
            {
                State = VpnState.Disconnected;
                return; // If OpenVPN process is not running => exit 
            }

            _managementClient.ConnectAsync(_config.ManagementEndpoint, reconnect: _managementClient.IsManagementSocketReady);
        }

        private void ManagementClient_BytesReceived(object? sender, BytesResponseEventArgs e)
        {
            BytesReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Starting and stopping a listener on the endpoint tests that the address is local and the
        /// port is free. Any SocketException means false.
        /// </summary>
        private bool IsConnectPossible(IPEndPoint endpoint)
        {
            if (endpoint == null)
                return false;

            try
            {
                TcpListener listener = new TcpListener(endpoint);
                listener.Start();
                listener.Stop();

                return true;
            }
            catch (SocketException) { return false; }
        }

        private bool IsProcessRunning()
        {
            try
            {
                // HasExited throws when no process was ever started, and that case is reported as
                // not running.
                return _ovpnProcess != null && !_ovpnProcess.HasExited;
            }
            catch
            {
                return false;
            }
        }

        private async Task ReconnectingInvokedAsync()
        {
        }

        protected override void Log(string message, string prefix = "[OpenVPN]", string? fileName = null)
        {
            base.Log(message, prefix, fileName);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disconnect runs first, so a live process gets a SIGTERM or is killed before it
                // is disposed and the handlers are detached.
                Disconnect();

                _ovpnProcess?.Dispose();

                if (_managementClient != null)
                {
                    _managementClient.StateReceived -= ManagementClient_StateReceived;
                    _managementClient.BytesReceived -= ManagementClient_BytesReceived;
                    _managementClient.ClientDisconnected -= ManagementClient_Disconnected;
                }

                if (_ovpnProcess != null)
                {
                    _ovpnProcess.OutputDataReceived -= OvpnProcess_OutputReceived;
                    _ovpnProcess.ErrorDataReceived -= OvpnProcess_OutputReceived;
                    _ovpnProcess.Exited -= OvpnProcess_Exited;
                }

                TapAdapterController.Logger -= Log;
            }
        }
    }

    internal static class OpenVpnStateExtensions
    {
        public static VpnState MapToVpnState(this OpenVpnState openVpnState)
        {
            // Only CONNECTED and EXITING have their own mapping; every other OpenVPN state,
            // including RECONNECTING, becomes Connecting.
            return openVpnState switch
            {
                OpenVpnState.CONNECTED => VpnState.Connected,
                OpenVpnState.EXITING => VpnState.Disconnecting,
                _ => VpnState.Connecting
            };
        }
    }
}

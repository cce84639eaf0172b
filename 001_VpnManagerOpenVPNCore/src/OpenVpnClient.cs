/*
 * Runs openvpn.exe as a child process and tracks the tunnel's state through OpenVPN's management
 * interface. Connect first checks that the management endpoint can be bound. It then rewrites the
 * config file on disk for either a TAP-Windows adapter or a persistent WinTUN adapter, starts the
 * process with redirected output, and connects the ManagementClient in the background to ask for
 * state notifications. Later state changes come from ManagementClient events and from the process
 * Exited event, and all of them pass through the State setter, which raises StateReceived only on
 * a real change. Disconnect sends SIGTERM over the management socket when it can and kills the
 * process otherwise. Failures before launch go through FailConnect, which records LastError,
 * raises ErrorOccurred and returns State to Disconnected.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;
using VpnManager.OpenVPN.Core.Management;
using VpnManager.OpenVPN.Core.Tap;
using VpnManager.OpenVPN.Infrastructure;
using VpnManager.Utilities;

namespace VpnManager.OpenVPN.Core
{
    public class OpenVpnClient : VpnClient<OpenVpnConfig>
    {
        /// <summary>
        /// Created once in the constructor and reused by every Connect; its three events are
        /// subscribed there and unsubscribed in Dispose.
        /// </summary>
        private readonly ManagementClient _managementClient;
        private readonly string _ovpnFolderPath;
        /// <summary>
        /// Guards only _state; the State setter copies the StateReceived handler under this lock
        /// and invokes it after releasing the lock, so subscribers never run while the lock is
        /// held.
        /// </summary>
        private readonly object _stateLock;

        private Process _ovpnProcess;
        private OpenVpnConfig _config;
        /// <summary>
        /// Null until the first Connect that gets as far as launching the process; Disconnect reads
        /// it to decide whether to publish Disconnecting.
        /// </summary>
        private CancellationToken? _connectCancellationToken;
        private VpnState _state;
        private bool _notifyStateChanges;
        /// <summary>
        /// Holds the constructor's applicationName, which is written as the dev-node value when no
        /// persistent adapter is configured.
        /// </summary>
        private string _applicationAdapterName;

        public override event EventHandler<VpnState> StateReceived;
        public override event EventHandler<BytesResponseEventArgs> BytesReceived;

        /// <summary>
        /// Raised when <see cref="Connect"/> fails before openvpn.exe has connected (process did not start,
        /// config could not be prepared, the adapter is missing, the management endpoint is unavailable, ...).
        /// </summary>
        public event EventHandler<OpenVpnClientErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Name of the persistent WinTUN adapter used by this connection. When set, the client uses
        /// WinTUN natively (<c>windows-driver wintun</c>) and never falls back to TAP-Windows.
        /// </summary>
        public string PersistentAdapterName { get; set; }

        /// <summary>
        /// Details of the last connection failure. Non-null once <see cref="ErrorOccurred"/> was raised;
        /// cleared at the start of each <see cref="Connect"/> attempt.
        /// </summary>
        public OpenVpnClientErrorEventArgs LastError { get; private set; }

        public override VpnState State
        {
            get
            {
                lock (_stateLock)
                {
                    return _state;
                }
            }
            set
            {
                EventHandler<VpnState> handler = null;
                VpnState state;
                lock (_stateLock)
                {
                    // Assigning the current value does nothing, so StateReceived marks only
                    // transitions; Connect and Disconnect invoke the event directly when they need
                    // to re-announce an unchanged state.
                    if (_state == value)
                    {
                        return;
                    }

                    _state = value;
                    state = _state;
                    handler = StateReceived;
                }

                if (handler != null)
                {
                    // The sender passed is VpnProtocol.OpenVPN, not this client instance.
                    handler(VpnProtocol.OpenVPN, state);
                }
            }
        }

        public override int BytesStatsInterval
        {
            set
            {
                // Converts a millisecond interval to whole seconds, rounding up, with a floor of
                // 1; zero or negative sends 0. For example, 1500 gives ceiling(1.5) = 2, 200 gives
                // ceiling(0.2) = 1, and -5 gives 0.
                int freq = value <= 0 ? 0 : Math.Max(1, (int)Math.Ceiling((double)value / 1000));
                _managementClient.SendCommand(ManagementCommand.EnableBytecount(freq), _connectCancellationToken);
            }
        }

        public OpenVpnClient(string ovpnFolderPath, string applicationName, ILogger? logger = null)
        {
            _ovpnFolderPath = ovpnFolderPath;
            _applicationAdapterName = applicationName;
            _logger = logger;

            _managementClient = new ManagementClient();
            _managementClient.StateReceived += ManagementClient_StateReceived;
            _managementClient.BytesReceived += ManagementClient_BytesReceived;
            _managementClient.ClientDisconnected += ManagementClient_Disconnected;

            _stateLock = new object();
        }

        /// <summary>
        /// Returns without waiting for the tunnel; the outcome arrives later through StateReceived,
        /// or at once through ErrorOccurred and LastError.
        /// </summary>
        public override void Connect(OpenVpnConfig config, CancellationToken token)
        {
            // An active or transitioning session re-announces its current state instead of
            // starting a second openvpn.exe.
            if (State != VpnState.Disconnected)
            {
                StateReceived?.Invoke(VpnProtocol.OpenVPN, State);
                return;
            }

            // Cleared so that LastError describes only this attempt.
            LastError = null;

            // A null, empty or whitespace PersistentAdapterName selects the TAP-Windows path; any
            // other value selects WinTUN with that adapter.
            string adapterName = string.IsNullOrWhiteSpace(PersistentAdapterName)
                ? null
                : PersistentAdapterName;

            // Checked before State changes, so a busy or invalid endpoint never produces a
            // Connecting transition; FailConnect's Disconnected assignment is then a no-op, and
            // only ErrorOccurred signals the failure.
            if (!IsConnectPossible(config.ManagementEndpoint))
            {
                FailConnect(
                    OpenVpnClientError.ManagementPortUnavailable,
                    $"Management endpoint {config.ManagementEndpoint?.Address} {config.ManagementEndpoint?.Port} is invalid or busy.",
                    adapterName);
                return;
            }

            // Stored before the config is rewritten; ManagementClient_Disconnected later reuses
            // its ManagementEndpoint to reconnect.
            _config = config;

            bool adapterVerified = true;
            string verificationDetails = null;

            try
            {
                // Set inside the try so that an exception while rewriting the config is reported
                // through FailConnect, which moves the state back to Disconnected.
                State = VpnState.Connecting;

                if (adapterName == null)
                {
                    PrepareConfigForTapWindows(config.ConfigFiles.ConfigPath, _applicationAdapterName);
                }
                else
                {
                    // WinTUN is used natively: the config is rewritten directly around the persistent
                    // adapter. There is intentionally no TAP-Windows fallback.
                    adapterVerified = WintunAdapterController.IsWintunAdapterPresent(adapterName, out verificationDetails);
                    // When the adapter is missing, the config file is left unmodified and the
                    // failure is reported after the try block.
                    if (adapterVerified)
                    {
                        PrepareConfigForWintun(config.ConfigFiles.ConfigPath, adapterName);
                    }
                }
            }
            catch (Exception ex)
            {
                FailConnect(
                    OpenVpnClientError.ConfigPreparationFailed,
                    "Failed to prepare the OpenVPN config: " + ex.Message,
                    adapterName,
                    ex);
                return;
            }

            // Reported separately from the catch so a missing adapter surfaces as AdapterNotFound
            // rather than ConfigPreparationFailed.
            if (!adapterVerified)
            {
                FailConnect(
                    OpenVpnClientError.AdapterNotFound,
                    verificationDetails ?? $"WinTUN adapter '{adapterName}' was not found.",
                    adapterName);
                return;
            }

            // Assigned only once launch is certain, so earlier failures leave any previous token
            // in place.
            _connectCancellationToken = token;
            // EnableRaisingEvents is required for Exited to fire. Standard output and standard
            // error are both routed to the same handler.
            _ovpnProcess = new Process()
            {
                EnableRaisingEvents = true,
                StartInfo = new ProcessStartInfo()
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
            // OvpnProcess_Exited compares its sender with _ovpnProcess, so replacing the field
            // here causes exits of an older process to be ignored.
            _ovpnProcess.Exited += OvpnProcess_Exited;

            Log("Starting openvpn.exe.", "[OpenVPN]");
            bool started;
            try
            {
                started = _ovpnProcess.Start();
            }
            catch (Exception ex)
            {
                FailConnect(
                    OpenVpnClientError.ProcessStartFailed,
                    "Failed to start openvpn.exe: " + ex.Message,
                    adapterName,
                    ex);
                // Unlike the other failures, an exception from Start is rethrown after being
                // reported, so the caller sees both ErrorOccurred and the exception.
                throw;
            }

            if (!started)
            {
                FailConnect(
                    OpenVpnClientError.ProcessStartFailed,
                    "Failed to start openvpn.exe.",
                    adapterName);
                return;
            }

            ChildProcessTracker.Add(_ovpnProcess);

            // The asynchronous line reads can begin only after Start succeeds; each line they
            // produce is passed to OvpnProcess_OutputReceived.
            _ovpnProcess.BeginOutputReadLine();
            _ovpnProcess.BeginErrorReadLine();

            // The management connection runs on the thread pool so Connect returns at once. State
            // notifications are requested only after ConnectAsync completes. The token passed to
            // Task.Run only prevents the work from starting if cancellation has already been
            // requested.
            _ = Task.Run(async () =>
            {
                await _managementClient.ConnectAsync(_config.ManagementEndpoint, false);
                _managementClient.SendCommand(ManagementCommand.NotifyStateChanges(true), _connectCancellationToken);
            }, token);
        }

        public override void Disconnect()
        {
            // Calling this when already Disconnected re-announces that state instead of signalling
            // or killing anything.
            if (State == VpnState.Disconnected)
            {
                StateReceived?.Invoke(VpnProtocol.OpenVPN, State);
                return;
            }

            // Disconnecting is published only when a token is stored and not cancelled. Otherwise
            // the state stays unchanged until a management report or the process exit moves it.
            bool? cancellationRequested = _connectCancellationToken?.IsCancellationRequested;
            if (cancellationRequested.HasValue && !cancellationRequested.Value)
            {
                State = VpnState.Disconnecting;
            }

            try
            {
                // The thrown exception sends the not-ready case into the catch block. A socket
                // that is not ready and a failing SendCommand therefore share one forced path:
                // drop the management connection and kill the process, after which Exited sets
                // Disconnected.
                if (_managementClient.IsManagementSocketReady)
                {
                    Log("Sending signal SIGTERM to openvpn.exe.", "[OpenVPN]");
                    _managementClient.SendCommand("signal SIGTERM");
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            catch
            {
                _managementClient.Disconnect();
                ProcessKill();
            }
        }

        public override void RequestState()
        {
            // The reply is not returned here; it arrives asynchronously through
            // ManagementClient_StateReceived.
            _managementClient.SendCommand("state");
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void ProcessKill()
        {
            try
            {
                // Checking first avoids killing an exited or absent process; any exception from
                // Kill is swallowed by the catch below.
                if (IsProcessRunning())
                {
                    Log("Killing openvpn.exe.", "[OpenVPN]");
                    _ovpnProcess?.Kill();
                }
            }
            catch
            {
                // openvpn.exe may already have exited or we may lack permissions; either way
                // there is nothing further to do.
            }
        }

        /// <summary>
        /// Rewrites the OpenVPN config so that it connects through WinTUN.
        /// </summary>
        private void PrepareConfigForWintun(string filePath, string adapterName)
        {
            // A quote or a line break would end the quoted dev-node value or start a new config
            // line, so such names are rejected before the file is touched.
            if (adapterName.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
            {
                throw new ArgumentException(
                    $"Adapter name '{adapterName}' cannot be written to dev-node.",
                    nameof(adapterName));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The specified OpenVPN config file does not exist.", filePath);
            }

            // The whole file is read into memory and written back in place, so the rewrite
            // persists across connections.
            List<string> linesInConfig = new List<string>(File.ReadAllLines(filePath));

            bool hasWindowsDriverOption = false;
            bool hasDevTypeTunOption = false;
            bool hasDevNodeTunOption = false;
            bool hasRouteMethodOption = false;
            // Each line is compared after trimming leading whitespace, case-insensitively, and a
            // match is replaced whole, so any other arguments on that line are lost. The space in
            // "dev " keeps it from matching dev-type and dev-node lines. Every matching line is
            // rewritten, so duplicate options all receive the same value.
            for (int i = 0; i < linesInConfig.Count; i++)
            {
                string line = linesInConfig[i].TrimStart();
                if (line.StartsWith("dev ", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "dev tap0" becomes "dev tun". Only plain dev lines set this
                    // flag; a missing dev-type option is never appended.
                    linesInConfig[i] = "dev tun";
                    hasDevTypeTunOption = true;
                }
                else if (line.StartsWith("dev-type ", StringComparison.OrdinalIgnoreCase))
                {
                    linesInConfig[i] = "dev-type tun";
                }
                else if (line.StartsWith("windows-driver", StringComparison.OrdinalIgnoreCase))
                {
                    linesInConfig[i] = "windows-driver wintun";
                    hasWindowsDriverOption = true;
                }
                else if (line.StartsWith("dev-node", StringComparison.OrdinalIgnoreCase))
                {
                    linesInConfig[i] = $"dev-node \"{adapterName}\"";
                    hasDevNodeTunOption = true;
                }
                else if (line.StartsWith("route-method", StringComparison.OrdinalIgnoreCase))
                {
                    linesInConfig[i] = "route-method ipapi";
                    hasRouteMethodOption = true;
                }
            }

            // Options that were absent are appended at the end of the file, after all existing
            // content.
            if (!hasDevTypeTunOption)
            {
                linesInConfig.Add("dev tun");
            }
            if (!hasWindowsDriverOption)
            {
                _logger?.Log("Adding 'windows-driver wintun' to config...", null);
                linesInConfig.Add("windows-driver wintun");
            }
            if (!hasDevNodeTunOption)
            {
                _logger?.Log($"Adding dev-node \"{adapterName}\" to config...", null);
                linesInConfig.Add($"dev-node \"{adapterName}\"");
            }
            if (!hasRouteMethodOption)
            {
                linesInConfig.Add("route-method ipapi");
            }

            File.WriteAllLines(filePath, linesInConfig);
        }

        /// <summary>
        /// Rewrites the OpenVPN config so that it connects through TAP-Windows.
        /// </summary>
        private void PrepareConfigForTapWindows(string filePath, string adapterName)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The specified OpenVPN config file does not exist.", filePath);
            }

            List<string> linesInConfig = new List<string>(File.ReadAllLines(filePath));

            bool hasWindowsDriverOption = false;
            bool hasDevNodeTunOption = false;
            for (int i = 0; i < linesInConfig.Count; i++)
            {
                string line = linesInConfig[i].TrimStart();
                if (line.StartsWith("windows-driver", StringComparison.OrdinalIgnoreCase))
                {
                    linesInConfig[i] = "windows-driver tap-windows6";
                    hasWindowsDriverOption = true;
                }
                else if (line.StartsWith("dev-node", StringComparison.OrdinalIgnoreCase))
                {
                    linesInConfig[i] = $"dev-node \"{adapterName}\"";
                    hasDevNodeTunOption = true;
                }
            }

            if (!hasWindowsDriverOption)
            {
                _logger?.Log("Adding 'windows-driver tap-windows6' to config (TAP-Windows)...", null);
                linesInConfig.Add("windows-driver tap-windows6");
            }
            if (!hasDevNodeTunOption)
            {
                _logger?.Log($"Adding dev-node \"{adapterName}\" to config...", null);
                linesInConfig.Add($"dev-node \"{adapterName}\"");
            }

            File.WriteAllLines(filePath, linesInConfig);
        }

        /// <summary>
        /// LastError is set before ErrorOccurred is raised so handlers can read it. State is reset
        /// last, and no StateReceived fires if it was already Disconnected.
        /// </summary>
        private void FailConnect(OpenVpnClientError error, string message, string adapterName, Exception exception = null)
        {
            Log(message, "[OpenVPN]");

            OpenVpnClientErrorEventArgs args = new OpenVpnClientErrorEventArgs(error, message, adapterName, exception);
            LastError = args;
            ErrorOccurred?.Invoke(this, args);

            State = VpnState.Disconnected;
        }

        private void OvpnProcess_Exited(object sender, EventArgs e)
        {
            Process process = sender as Process;

            // Reading ExitCode can throw, so that failure changes only the logged text and never
            // stops the state update below.
            try
            {
                if (process != null)
                {
                    Log($"openvpn.exe exited with code {process.ExitCode}", "[OpenVPN]");
                }
            }
            catch
            {
                Log("openvpn.exe exited (exit code unavailable)", "[OpenVPN]");
            }

            // Ignore the exit of a previous session's process (e.g. a freshly started Connect already
            // replaced _ovpnProcess) so it cannot clobber the state of the current connection.
            if (process != null && !ReferenceEquals(process, _ovpnProcess))
            {
                Log("Ignoring exit of a previous openvpn.exe session.", "[OpenVPN]");
                return;
            }

            State = VpnState.Disconnected;
        }

        private void OvpnProcess_OutputReceived(object sender, DataReceivedEventArgs e)
        {
            // Lines are written to _nativeLogFile only when a file name is set; blank lines, and
            // all output when no file is set, are discarded.
            if (!string.IsNullOrEmpty(_nativeLogFile) && !string.IsNullOrWhiteSpace(e.Data))
            {
                Log(e.Data.Trim(), string.Empty, _nativeLogFile);
            }
        }

        private void ManagementClient_StateReceived(object sender, ResponseEventArgs<OpenVpnState> args)
        {
            if (State == VpnState.Connected && args.Message == OpenVpnState.RECONNECTING)
            {
                _ = Task.Run(ReconnectingInvokedAsync);
            }

            // CONNECTED maps to Connected, EXITING to Disconnecting, and every other OpenVPN state
            // to Connecting.
            VpnState vpnClientState = args.Message.MapToVpnState();
            VpnState currentState = State;
            // A report that IsActive treats as active while a disconnect is pending re-runs
            // Disconnect, which signals or kills the process again instead of accepting the
            // report.
            if (currentState == VpnState.Disconnecting && vpnClientState.IsActive())
            {
                Disconnect();
                return;
            }

            // Once Disconnected, reports that are not active are ignored, so a late message cannot
            // move the client out of Disconnected.
            if (currentState == VpnState.Disconnected && !vpnClientState.IsActive())
            {
                return;
            }

            State = vpnClientState;
        }

        private void ManagementClient_Disconnected(object sender, EventArgs e)
        {
            // Management socket losses are ignored unless the client is in an active state.
            if (!State.IsActive())
            {
                return;
            }

            // With the process gone, the session is over; with it still running, the client
            // reconnects to the same endpoint without awaiting the result.
            if (!IsProcessRunning())
            {
                State = VpnState.Disconnected;
                return;
            }

            _managementClient.ConnectAsync(_config.ManagementEndpoint, _managementClient.IsManagementSocketReady);
        }

        private void ManagementClient_BytesReceived(object sender, BytesResponseEventArgs e)
        {
            BytesReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Binding a temporary listener succeeds only when the address is local and the port is
        /// free. The listener is stopped at once, so the port is free again when the process
        /// starts. A null endpoint or a SocketException yields false.
        /// </summary>
        private bool IsConnectPossible(IPEndPoint endpoint)
        {
            if (endpoint == null)
            {
                return false;
            }

            try
            {
                TcpListener testListener = new TcpListener(endpoint);
                testListener.Start();
                testListener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private bool IsProcessRunning()
        {
            try
            {
                // HasExited can throw, for example when no process was ever started on the object;
                // any exception counts as not running.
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

        protected override void Log(string message, string prefix = "[OpenVPN]", string fileName = null)
        {
            base.Log(message, prefix, fileName);
        }

        /// <summary>
        /// Disconnect runs first so the process is signalled or killed before the Process object is
        /// disposed and the event handlers are detached. With disposing false, nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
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
            }
        }
    }

    /// <summary>
    /// Failure details for a <see cref="OpenVpnClient.Connect"/> attempt that did not bring up openvpn.exe.
    /// </summary>
    public sealed class OpenVpnClientErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Values are fixed at construction; the properties have only getters.
        /// </summary>
        public OpenVpnClientErrorEventArgs(OpenVpnClientError error, string message, string adapterName = null, Exception exception = null)
        {
            Error = error;
            Message = message;
            AdapterName = adapterName;
            Exception = exception;
        }

        public OpenVpnClientError Error { get; }
        public string Message { get; }

        /// <summary>
        /// Persistent adapter that was being used, or null if the failure was unrelated to an adapter.
        /// </summary>
        public string AdapterName { get; }

        /// <summary>
        /// The underlying exception, or null if the failure was detected without throwing.
        /// </summary>
        public Exception Exception { get; }
    }

    internal static class OpenVpnStateExtensions
    {
        /// <summary>
        /// RECONNECTING falls into the default case, so a reconnect is published as Connecting.
        /// </summary>
        public static VpnState MapToVpnState(this OpenVpnState openVpnState)
        {
            switch (openVpnState)
            {
                case OpenVpnState.CONNECTED:
                    return VpnState.Connected;
                case OpenVpnState.EXITING:
                    return VpnState.Disconnecting;
                default:
                    return VpnState.Connecting;
            }
        }
    }
}

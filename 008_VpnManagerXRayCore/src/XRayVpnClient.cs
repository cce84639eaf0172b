/*
 * Runs xray.exe as a hidden child process with the given config file, then points the current
 * user's WinINet system proxy at the local listener. Connect waits briefly for an early exit and
 * retries the proxy write up to three times. Only after that does it set State to Connected and
 * start a once-a-second loop that disconnects when the WinTun interface disappears or the server
 * stops answering pings. The State setter raises StateReceived and starts or stops byte counting
 * when the state enters or leaves Connected. Disconnect reverses these steps: it stops both
 * monitors, clears the proxy if this client set it, and kills the process and any other process
 * named xray. _vpnLock guards the process reference, the config and the proxy flag across Connect,
 * Disconnect, RequestState and the process Exited handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;
using VpnManager.Utilities;
using VpnManager.XRay.Infrastructure;

namespace VpnManager.XRay.Core;

/// <summary>
/// XRay VPN client using the XRay core as a local proxy.
/// Manages the lifecycle of the XRay process and the system proxy settings.
/// </summary>
public class XRayVpnClient : VpnClient<XRayConfig>
{
    /// <summary>
    /// Local IP address for XRay proxy communication.
    /// </summary>
    private const string LocalIp = "127.0.0.1";

    /// <summary>
    /// XRay executable filename.
    /// </summary>
    private const string ExecutableName = "xray.exe";

    private readonly bool _isDebug;

    /// <summary>
    /// Cancels the background byte-sampling task. A new source is created on each start, and the
    /// previous one is cancelled first.
    /// </summary>
    private CancellationTokenSource? _bytesStatsCancellationTokenSource;
    /// <summary>
    /// Cancels the server-monitoring loop. It is replaced on each start after the old one is
    /// cancelled.
    /// </summary>
    private CancellationTokenSource? _serverMonitorCancellationTokenSource;
    /// <summary>
    /// Kept while non-null so a restart reuses the same sampler. StopBytesMonitoring nulls it, so
    /// the next start builds a fresh one with a new first-sample baseline.
    /// </summary>
    private NetworkMonitor? _networkMonitor;
    /// <summary>
    /// A non-null value means a connection is running or being set up, and Connect returns at once
    /// while it is set.
    /// </summary>
    private Process? _vpnProxyProcess;
    private XRayConfig? _config;
    /// <summary>
    /// Only whether this is positive is read in this class. Sampling itself runs at the one-second
    /// period given to NetworkMonitor.
    /// </summary>
    private int _bytesStatsInterval;
    private VpnState _state;
    /// <summary>
    /// Adapter totals captured at the first sample. Reported figures are current totals minus these
    /// values.
    /// </summary>
    private long _sessionStartBytesReceived;
    private long _sessionStartBytesSent;
    /// <summary>
    /// Set only when the registry has been read back and found pointing at this client's listener.
    /// Disconnect and the Exited handler clear the proxy only when this is true.
    /// </summary>
    private bool _proxyConfigured;

    /// <summary>
    /// Guards the process, config and proxy flag. _bytesLock only serialises changes to the
    /// byte-stats interval.
    /// </summary>
    private readonly object _vpnLock = new();
    private readonly object _bytesLock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="XRayVpnClient"/> class.
    /// </summary>
    /// <param name="logger">Logger for diagnostic messages.</param>
    public XRayVpnClient(ILogger logger)
    {
        _logger = logger;
        _state = VpnState.Disconnected;
    }

    /// <inheritdoc />
    public override int BytesStatsInterval
    {
        set
        {
            lock (_bytesLock)
            {
                if (_bytesStatsInterval == value)
                {
                    return;
                }

                // Only crossing zero matters: 0→5 starts sampling, 5→0 stops it, and 5→10 changes
                // nothing.
                var old = _bytesStatsInterval > 0;
                _bytesStatsInterval = value;
                var @new = _bytesStatsInterval > 0;

                // When not connected the value is only stored. The State setter reads it on the
                // next transition to Connected.
                if (State == VpnState.Connected)
                {
                    if (!old && @new)
                    {
                        StartBytesMonitoring();
                    }
                    else if (old && !@new)
                    {
                        StopBytesMonitoring();
                    }
                }
            }
        }
    }

    /// <inheritdoc />
    public override VpnState State
    {
        get => _state;
        set
        {
            // Repeating the current state raises no event and does not restart monitoring.
            if (_state == value)
            {
                return;
            }

            var previous = _state;
            _state = value;
            // Handlers run synchronously on the caller's thread, which may be holding _vpnLock.
            StateReceived?.Invoke(this, _state);

            // React to state transitions
            if (previous != VpnState.Connected && value == VpnState.Connected)
            {
                if (_bytesStatsInterval > 0)
                {
                    StartBytesMonitoring();
                }
            }
            else if (previous == VpnState.Connected && value != VpnState.Connected)
            {
                StopBytesMonitoring();
            }
        }
    }

    /// <inheritdoc />
    public override event EventHandler<VpnState>? StateReceived;

    /// <inheritdoc />
    public override event EventHandler<BytesResponseEventArgs>? BytesReceived;

    /// <summary>
    /// With a null handle, the options below tell WinINet to pick up the changed registry proxy
    /// settings and refresh them.
    /// </summary>
    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    /// <inheritdoc />
    public override void Connect(XRayConfig config, CancellationToken cancellationToken)
    {
        // A second Connect while a process exists is ignored. State becomes Connecting before any
        // validation, and the catch blocks below set it back to Disconnected on failure.
        lock (_vpnLock)
        {
            if (_vpnProxyProcess != null)
            {
                return;
            }
            State = VpnState.Connecting;
            _config = config;
        }

        try
        {

            // The listener address must be a literal IP. A parse failure goes to the general
            // catch, which resets State and rethrows.
            if (!IPAddress.TryParse(config.LocalIp, out var proxyIp))
            {
                throw new InvalidOperationException(
                    "Failed to parse VPN XRay proxy required parameters.");
            }

            // Get executable path from config, or use default
            var exePath = !string.IsNullOrEmpty(config.ExePath)
                ? config.ExePath
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExecutableName);

            // The config path is quoted so paths with spaces reach xray as one argument.
            var arguments = $"-c \"{config.ConfigPath}\"";

            // Stream redirection requires UseShellExecute false. The redirected streams are
            // drained below so their lines reach the log.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Log("Starting XRay proxy process...");
            lock (_vpnLock)
            {
                // This is the last point where the token is checked. Once the process has started,
                // cancellation is no longer observed.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log("Connection attempt cancelled before starting process");
                    State = VpnState.Disconnected;
                    throw new OperationCanceledException("Connection was cancelled");
                }

                _vpnProxyProcess = Process.Start(startInfo);
                ChildProcessTracker.Add(_vpnProxyProcess);

                if (_vpnProxyProcess == null)
                {
                    Log("Failed to start XRay proxy process");
                    throw new InvalidOperationException("Failed to start XRay proxy process");
                }

                // stderr and stdout are both forwarded to the log with a [PROXY] prefix, and blank
                // lines are dropped.
                _vpnProxyProcess.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        Log("[PROXY] " + e.Data);
                    }
                };
                _vpnProxyProcess.BeginErrorReadLine();
                _vpnProxyProcess.OutputDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        Log("[PROXY] " + e.Data);
                    }
                };
                _vpnProxyProcess.BeginOutputReadLine();
                // Exited only fires with EnableRaisingEvents set. The handler turns the system
                // proxy off if this client had set it, swallows errors and leaves State unchanged.
                _vpnProxyProcess.EnableRaisingEvents = true;
                _vpnProxyProcess.Exited += (_, _) =>
                {
                    lock (_vpnLock)
                    {
                        if (_proxyConfigured)
                        {
                            try
                            {
                                DisableSystemProxy();
                            }
                            catch
                            {
                            }
                            _proxyConfigured = false;
                        }
                    }
                };
            }

            // A half-second wait so a process that quits right after launch is caught before the
            // proxy is changed.
            Thread.Sleep(500);

            lock (_vpnLock)
            {
                // The exit code is read before the reference is cleared so it can go into the log
                // and the exception.
                if (_vpnProxyProcess.HasExited)
                {
                    var exitCode = _vpnProxyProcess.ExitCode;
                    Log($"XRay proxy process failed to start (exit code: {exitCode})");
                    _vpnProxyProcess = null;
                    throw new InvalidOperationException($"XRay proxy process failed to start (exit code: {exitCode})");
                }
            }

            Log("Successfully connected to XRay proxy");
            var proxyConfigured = false;
            // Up to three writes with 200 ms between them. If all three fail, 400 ms of waiting
            // has passed before the exception below.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                bool success;
                lock (_vpnLock)
                {
                    // Each attempt holds _vpnLock so the Exited handler cannot clear the proxy
                    // flag mid-write.
                    success = EnsureSystemProxy(proxyIp.ToString(), config.LocalPort);
                }
                if (success)
                {
                    Log($"System proxy configured (attempt {attempt}/3)");
                    proxyConfigured = true;
                    break;
                }
                Log($"System proxy configuration failed (attempt {attempt}/3)");
                if (attempt < 3)
                {
                    Thread.Sleep(200);
                }
            }
            if (!proxyConfigured)
            {
                throw new InvalidOperationException("System proxy configuration failed after 3 attempts");
            }

            lock (_vpnLock)
            {
                // Re-checks that xray is still alive after the proxy step, since it may have
                // exited during the retries. The exit code falls back to -1 when no process
                // reference is left.
                if (_vpnProxyProcess == null || _vpnProxyProcess.HasExited)
                {
                    var exitCode = _vpnProxyProcess?.ExitCode ?? -1;
                    Log($"XRay proxy process exited unexpectedly (exit code: {exitCode})");
                    _vpnProxyProcess = null;
                    throw new InvalidOperationException($"XRay proxy process exited unexpectedly (exit code: {exitCode})");
                }
            }

            // Entering Connected starts byte counting through the setter if an interval is set.
            // Server monitoring then runs fire-and-forget.
            State = VpnState.Connected;
            StartServerMonitoringAsync();

        }
        catch (Win32Exception ex)
        {
            lock (_vpnLock)
            {
                Log("Failed to start process: " + ex.Message);
                _vpnProxyProcess = null;
                State = VpnState.Disconnected;

                if (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
                {
                    throw new OperationCanceledException("User cancelled elevation request");
                }

                throw new InvalidOperationException("Failed to start XRay proxy process: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            lock (_vpnLock)
            {
                Log("Failed to start XRay proxy: " + ex.Message);
                if (_vpnProxyProcess != null)
                {
                    try
                    {
                        if (!_vpnProxyProcess.HasExited)
                        {
                            _vpnProxyProcess.Kill();
                        }
                    }
                    catch { }
                    finally { _vpnProxyProcess = null; DisableSystemProxy(); }
                }
                State = VpnState.Disconnected;
                throw;
            }
        }
    }

    /// <inheritdoc />
    public override void Disconnect()
    {
        lock (_vpnLock)
        {
            // Only a full Disconnected state returns early, so a client stuck in Connecting or
            // Connected is still torn down.
            if (_state == VpnState.Disconnected)
            {
                return;
            }

            State = VpnState.Disconnecting;
            Log("Stopping XRay proxy...");

            // Monitors are stopped first. The server loop also exits once State leaves Connected.
            StopServerMonitoring();
            StopBytesMonitoring();

            // The proxy is reverted only if this client set it, and a failure is logged rather
            // than thrown.
            if (_proxyConfigured)
            {
                try
                {
                    DisableSystemProxy();
                    _proxyConfigured = false;
                    Log("System proxy disabled");
                }
                catch (Exception ex)
                {
                    Log("Failed to disable system proxy: " + ex.Message);
                }
            }

            if (_vpnProxyProcess != null && !_vpnProxyProcess.HasExited)
            {
                try
                {
                    // Kill is followed by a 2 s wait. If the process is still alive after that,
                    // the whole process tree is killed.
                    _vpnProxyProcess.Kill();

                    if (!_vpnProxyProcess.WaitForExit(2000))
                    {
                        Log("Process did not exit after 2 seconds");
                        if (!_vpnProxyProcess.HasExited)
                        {
                            Log("Forcing process termination");
                            _vpnProxyProcess.Kill(entireProcessTree: true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Exception stopping XRay proxy: " + ex.Message);
                }
                finally
                {
                    _vpnProxyProcess.Dispose();
                    _vpnProxyProcess = null;
                }
            }
            else if (_vpnProxyProcess != null)
            {
                _vpnProxyProcess.Dispose();
                _vpnProxyProcess = null;
            }

            // Clean up any remaining XRay processes
            var remainingProcesses = Process.GetProcessesByName("xray");
            if (remainingProcesses.Length > 0)
            {
                Log($"Found {remainingProcesses.Length} stray xray.exe processes. Terminating them.");
                foreach (var p in remainingProcesses)
                {
                    try
                    {
                        p.Kill();
                        p.WaitForExit();
                        p.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log($"Failed to kill process {p.Id}: {ex.Message}");
                    }
                }
            }

            State = VpnState.Disconnected;
            Log("XRay proxy stopped");
        }
    }

    /// <inheritdoc />
    public override void RequestState()
    {
        lock (_vpnLock)
        {
            VpnState newState;

            // A null or exited process means Disconnected, and an exited process reference is
            // dropped.
            if (_vpnProxyProcess == null)
            {
                newState = VpnState.Disconnected;
            }
            else if (_vpnProxyProcess.HasExited)
            {
                _vpnProxyProcess = null;
                newState = VpnState.Disconnected;
            }
            else
            {
                // check SOCKS port is listening to verify XRay is actually running
                try
                {
                    // Probes the listener with a TCP connect. A refused or failed connection
                    // throws into the catch and yields Disconnected.
                    if (_config != null && IPAddress.TryParse(_config.LocalIp, out var config))
                    {
                        using var client = new System.Net.Sockets.TcpClient();
                        client.Connect(config, _config.LocalPort);
                        newState = client.Connected ? VpnState.Connected : VpnState.Disconnected;
                    }
                    else if (IPAddress.TryParse(LocalIp, out var localIp))
                    {
                        using var client = new System.Net.Sockets.TcpClient();
                        client.Connect(localIp, 10808);
                        newState = client.Connected ? VpnState.Connected : VpnState.Disconnected;
                    }
                    else
                    {
                        newState = VpnState.Disconnected;
                    }
                }
                catch
                {
                    newState = VpnState.Disconnected;
                }
            }

            // Assigning State here can raise StateReceived and start or stop byte counting as in
            // the setter.
            State = newState;
        }
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        try
        {
            // Errors from Disconnect are logged, not thrown. The monitors are then stopped again
            // whether or not Disconnect returned early.
            Disconnect();
        }
        catch (Exception ex)
        {
            Log("Exception during disposal: " + ex.Message);
        }

        StopBytesMonitoring();
        StopServerMonitoring();

        _config = null;
        _logger = null;
    }

    /// <summary>
    /// Starts byte statistics monitoring on the physical network interfaces.
    /// </summary>
    private void StartBytesMonitoring()
    {
        try
        {
            // Emits a zero reading at once so listeners reset before the first real sample
            // arrives.
            BytesReceived?.Invoke(this, new BytesResponseEventArgs(0L, 0L));
            _bytesStatsCancellationTokenSource?.Cancel();
            _bytesStatsCancellationTokenSource = new CancellationTokenSource();

            if (_networkMonitor == null)
            {
                // Only interfaces below VPN are measured - excludes
                // VPN adapters and host virtual adapters (if present)
                _networkMonitor = new NetworkMonitor(TimeSpan.FromSeconds(1))
                {
                    InterfaceFilter = nic =>
                        nic.OperationalStatus == OperationalStatus.Up
                        && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && nic.Speed > 0
                        && nic.Description.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0
                        && nic.Description.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) < 0
                };

                // The first sample only sets the baseline. Example: a first total of 1,000,000
                // bytes received and a later total of 1,250,000 reports 250,000.
                bool isFirstSample = true;
                _networkMonitor.OnSample += s =>
                {
                    if (isFirstSample)
                    {
                        _sessionStartBytesReceived = s.TotalBytesReceived;
                        _sessionStartBytesSent = s.TotalBytesSent;
                        isFirstSample = false;
                        Log($"{s.Timestamp:HH:mm:ss}  Session started - resetting counters");
                        return;
                    }

                    long sessionReceived = s.TotalBytesReceived - _sessionStartBytesReceived;
                    long sessionSent = s.TotalBytesSent - _sessionStartBytesSent;

                    BytesReceived?.Invoke(this, new BytesResponseEventArgs(sessionReceived, sessionSent));
                };
            }

            // The monitor and token are copied into locals so the running task keeps them after
            // StopBytesMonitoring clears the fields.
            var monitor = _networkMonitor;
            var ctsToken = _bytesStatsCancellationTokenSource.Token;

            // Runs in the background. Cancellation is ignored and any other error is only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await monitor.StartAsync(ctsToken);
                }
                catch (OperationCanceledException)
                {
                    // Expected on Disconnect.
                }
                catch (Exception ex)
                {
                    Log("StartBytesMonitoring StartAsync threw: " + ex.Message);
                }
            });
        }
        catch (Exception ex)
        {
            Log("StartBytesMonitoring threw: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops byte statistics monitoring.
    /// </summary>
    private void StopBytesMonitoring()
    {
        // Clearing the reference makes the next start build a new monitor with a new baseline,
        // while cancelling ends the running sample loop.
        _networkMonitor = null;
        _bytesStatsCancellationTokenSource?.Cancel();
        _sessionStartBytesReceived = 0L;
        _sessionStartBytesSent = 0L;
    }

    /// <summary>
    /// Checks if the VPN server is available by sending a ping.
    /// </summary>
    /// <param name="config">Configuration holding the server IP address.</param>
    /// <returns>Task containing the ping reply.</returns>
    private Task<PingReply> PingServerAsync(XRayConfig config)
    {
        // Wraps the event-based Ping.SendAsync in a Task. It uses a 1000 ms timeout and a 32-byte
        // zero buffer, and unsubscribes the handler after the first completion.
        var tcs = new TaskCompletionSource<PingReply>();
        var ping = new Ping();
        PingCompletedEventHandler? handler = null;
        handler = (s, e) =>
        {
            ping.PingCompleted -= handler;
            tcs.SetResult(e.Reply!);
        };
        ping.PingCompleted += handler;
        ping.SendAsync(config.ServerIp, 1000, new byte[32], new PingOptions());
        return tcs.Task;
    }

    /// <summary>
    /// Monitors the VPN connection and disconnects when the interface or server is lost.
    /// </summary>
    private async void StartServerMonitoringAsync()
    {
        // Cancel the previous monitor before swapping the CTS - otherwise the
        // old one keeps looping after the .Cancel() gets overwritten.
        _serverMonitorCancellationTokenSource?.Cancel();
        // The token is captured once, so this loop only reacts to its own source even after a
        // later start replaces the field.
        _serverMonitorCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _serverMonitorCancellationTokenSource.Token;
        Log("Starting server monitoring");

        try
        {
            // Each pass, about one second apart, checks the WinTun interface and then pings the
            // server. Any ping status other than Success calls Disconnect.
            while (!cancellationToken.IsCancellationRequested && State == VpnState.Connected)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // With no config, the loop just waits and checks again.
                if (_config != null)
                {
                    // Check WinTun interface presence
                    if (!string.IsNullOrEmpty(_config.WintunNetworkInterfaceName) &&
                        !IsNetworkInterfacePresent(_config.WintunNetworkInterfaceName))
                    {
                        Log("Wintun interface '" + _config.WintunNetworkInterfaceName + "' no longer present, disconnecting");
                        // Disconnect cancels this loop's token and moves State off Connected, so
                        // the loop is left directly with break.
                        Disconnect();
                        break;
                    }

                    // Check server availability
                    var reply = await PingServerAsync(_config);
                    if (reply?.Status != IPStatus.Success)
                    {
                        Disconnect();
                        break;
                    }
                }

                // A cancellable delay: cancelling while it waits throws
                // OperationCanceledException, which is caught below.
                await Task.Delay(1000, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            Log("Server monitoring cancelled");
        }
        catch (Exception ex)
        {
            Log("Server monitoring error: " + ex.Message);
        }

        Log("Server monitoring stopped");
    }

    /// <summary>
    /// Stops server monitoring.
    /// </summary>
    private void StopServerMonitoring()
    {
        _serverMonitorCancellationTokenSource?.Cancel();
        Log("Server monitoring stopped");
    }

    /// <summary>
    /// Checks if a network interface exists by name.
    /// </summary>
    private static bool IsNetworkInterfacePresent(string name)
    {
        // Compares against each adapter's Name, ignoring case.
        return NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private bool EnsureSystemProxy(string host, int port)
    {
        var success = false;
        try
        {
            // Skips the write when this client already set the proxy and the registry still
            // matches.
            if (_proxyConfigured && IsSystemProxyMatching(host, port))
            {
                success = true;
            }
            else
            {
                // Success is decided by reading the registry back after writing. Any exception
                // yields false so Connect can retry.
                EnableSystemProxy(host, port);
                _proxyConfigured = IsSystemProxyMatching(host, port);
                success = _proxyConfigured;
            }
        }
        catch
        {
        }
        return success;
    }

    private void EnableSystemProxy(string host, int port)
    {
        // The current user's Internet Settings key is opened writable.
        var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
        if (key == null)
        {
            throw new InvalidOperationException("Failed to open Internet Settings registry key");
        }

        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", $"{host}:{port}", RegistryValueKind.String);
        // A bypass list is added only when none exists, so an existing ProxyOverride is kept.
        if (key.GetValue("ProxyOverride") == null)
        {
            key.SetValue("ProxyOverride", "<local>", RegistryValueKind.String);
        }

        // Tells WinINet the settings changed, then refreshes, so running applications pick up the
        // new proxy.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    /// <summary>
    /// Only ProxyEnable is cleared; ProxyServer and ProxyOverride stay in the registry. A missing
    /// key returns silently.
    /// </summary>
    public static void DisableSystemProxy()
    {
        var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
        if (key == null)
        {
            return;
        }

        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    private bool IsSystemProxyMatching(string host, int port)
    {
        var success = false;
        try
        {
            var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false);
            if (key != null)
            {
                // ProxyEnable must be a DWORD equal to 1. A value of another type fails the cast
                // and lands in the catch as false.
                var enabled = (int?)key.GetValue("ProxyEnable") == 1;
                var server = (string?)key.GetValue("ProxyServer") ?? string.Empty;
                success = enabled && server.Equals($"{host}:{port}", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
        }
        return success;
    }

    /// <inheritdoc />
    protected override void Log(
        string message,
        string prefix = "",
        string? filename = null)
    {
        // An empty prefix becomes "Xray", and a missing file name falls back to the base class's
        // native log file.
        if (string.IsNullOrEmpty(prefix))
        {
            prefix = "Xray";
        }

        filename ??= _nativeLogFile;
        base.Log(message, prefix, filename);
    }
}

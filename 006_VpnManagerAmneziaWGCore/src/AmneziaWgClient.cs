using System;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using System.IO;
using System.Collections.Generic;
using VpnManager.WireGuard.Infrastructure;
using System.Threading.Tasks;
using System.Threading;
using VpnManager.AmneziaWG.Core.Tunnel;
using VpnManager.AmneziaWG.Core.Exceptions;
using VpnManager.AmneziaWG.Core.Extensions;
using VpnManager.Abstracts.Interfaces;
using Ringlogger = VpnManager.AmneziaWG.Core.Tunnel.Ringlogger;
using Service = VpnManager.AmneziaWG.Core.Tunnel.Service;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace VpnManager.AmneziaWG.Core;

public class AmneziaWgClient : VpnClient<WireGuardConfig>, IWireGuardProperties
{
    private const int _stateCheckDelay = 1000;
    private const int _connectionTimeoutSeconds = 30;
    private const int _connectionStabilizationSeconds = 5;
    private static readonly List<string> Dlls = new() { "tunnel.dll", "wintun.dll", "wintun.h" };
    private static readonly string RingLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AmneziaWG", "Data", "log.bin");
    private static object _lock = new();

    private string _applicationName;
    private int _bytesStatsInterval;
    private bool _isReadingLogs;
    private bool _disposed;

    private CancellationTokenSource? _byteStatsTokenSource;
    private CancellationTokenSource? _sessionTokenSource;
    private Task? _byteStatsTask;
    private WireGuardConfig? _config;
    private Ringlogger? _ringLogger;
    private Thread? _logReaderThread;
    private HashSet<string> _peersHashSet;
    private ulong _sessionRxBaseline;
    private ulong _sessionTxBaseline;
    private bool _hasSessionTrafficBaseline;
    private VpnState _state;

    /// <inheritdoc />
    public override VpnState State
    {
        get => _state;
        set
        {
            // While disconnecting, late Connecting/Connected updates from background tasks are
            // dropped so they cannot revive a session being torn down.
            if (_state == VpnState.Disconnecting && value.IsActive())
                return;

            if (_state != value)
            {
                var oldState = _state;
                _state = value;

                // Subscribers receive the new state before byte monitoring is started or stopped.
                StateReceived?.Invoke(VpnProtocol.WireGuard, State);

                // Byte monitoring runs only while Connected and with a positive interval; entering
                // Connected starts it, leaving Connected stops it.
                if (oldState != VpnState.Connected && value == VpnState.Connected && _bytesStatsInterval > 0)
                {
                    StartBytesMonitoring();
                }
                else if (oldState == VpnState.Connected && value != VpnState.Connected)
                {
                    StopBytesMonitoring();
                }
            }
        }
    }

    /// <inheritdoc />
    public override int BytesStatsInterval
    {
        set
        {
            lock (_lock)
            {
                // Same value is a no-op, so monitoring is not restarted needlessly.
                if (_bytesStatsInterval == value)
                    return;

                var oldValue = _bytesStatsInterval;
                _bytesStatsInterval = value;

                var newValueActive = _bytesStatsInterval > 0;
                var oldValueActive = oldValue > 0;

                // When not Connected only the interval is stored; the State setter starts
                // monitoring later on entering Connected.
                if (State == VpnState.Connected)
                {
                    if (!oldValueActive && newValueActive)
                    {
                        StartBytesMonitoring();
                    }
                    else if (oldValueActive && !newValueActive)
                    {
                        StopBytesMonitoring();
                    }
                }
            }
        }
    }

    /// <inheritdoc />
    public override event EventHandler<VpnState>? StateReceived;

    /// <inheritdoc />
    public override event EventHandler<BytesResponseEventArgs>? BytesReceived;

    /// <summary>
    /// Initializes a new instance of the <see cref="AmneziaWgClient"/> class.
    /// </summary>
    /// <param name="applicationName">The name of the application used in interface detection.</param>
    /// <param name="logger">Optional logger.</param>
    public AmneziaWgClient(string applicationName, ILogger? logger = null)
    {
        _disposed = false;
        _applicationName = applicationName;
        _logger = logger;
        _peersHashSet = new HashSet<string>();
    }

    /// <summary>
    /// Establishes a secure VPN connection using the specified WireGuard configuration.
    /// Initializes the service, starts the tunnel.
    /// </summary>
    /// <param name="config">
    /// A <see cref="WireGuardConfig"/> object containing the configuration parameters, including peer settings and tunnel configuration file path.
    /// </param>
    /// <param name="cancellationToken">A cancellation token for asynchronous operations.</param>
    public override void Connect(WireGuardConfig config, CancellationToken cancellationToken)
    {
        // Only one session at a time: any state other than Disconnected just re-reports the
        // current state.
        if (State != VpnState.Disconnected)
        {
            StateReceived?.Invoke(VpnProtocol.WireGuard, State);
            return;
        }

        // All native files must be present before a service is installed; otherwise no service is
        // created and the state stays Disconnected.
        if (!PrepareDlls(config.CustomDllPath))
        {
            State = VpnState.Disconnected;
            throw new MissingDllsException();
        }

        try
        {
            // Clears figures left from a previous session so the first sample is taken against
            // this session's baseline.
            ResetSessionTrafficBaseline();
            _peersHashSet = ReadPeerEndpoints(config.ConfigFilePath);
            if (_peersHashSet.Count > 0)
                Log($"Configured AWG peer endpoints: {string.Join(", ", _peersHashSet)}");

            State = VpnState.Connecting;
            Service.Add(config.ConfigFilePath, true, config.CustomDllPath);

            _config = config;
            // After the service is added, cancellation skips only the handshake watcher; the
            // service itself stays installed.
            if (cancellationToken.IsCancellationRequested)
                return;

            // The handshake wait runs in the background, so Connect returns while the state is
            // still Connecting.
            _sessionTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var sessionToken = _sessionTokenSource.Token;
            _ = Task.Run(() => TailTransferAsync(sessionToken, _config.PrivateIp), sessionToken);
        }
        catch (Exception ex)
        {
            Log($"Failed to connect WireGuard: {ex.Message}");
            State = VpnState.Disconnected;
        }
    }

    /// <summary>
    /// Disconnects the active VPN session by removing the tunnel service and deleting the tunnel configuration file.
    /// </summary>
    public override void Disconnect()
    {
        if (!State.IsActive())
        {
            StateReceived?.Invoke(VpnProtocol.WireGuard, State);
            return;
        }

        // Set before removal so the State setter rejects active states raised by the still-running
        // watchers.
        State = VpnState.Disconnecting;
        _sessionTokenSource?.Cancel();
        _byteStatsTokenSource?.Cancel();
        ResetSessionTrafficBaseline();
        RemoveService();

        try
        {
            if (_config?.ConfigFilePath != null)
                File.Delete(_config.ConfigFilePath);

            _peersHashSet?.Clear();
        }
        catch { /* ignored */ }
    }

    /// <inheritdoc />
    public override void RequestState()
    {
        StateReceived?.Invoke(VpnProtocol.WireGuard, State);
    }

    /// <summary>
    /// Releases all resources used by the <see cref="AmneziaWgClient"/> instance.
    /// </summary>
    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            Disconnect();
            StopBytesMonitoring();
            DisableNativeLogging();
            ResetSessionTrafficBaseline();
            _byteStatsTask = null;
            _config = null;
            _peersHashSet?.Clear();
        }

        _disposed = true;
    }

    /// <summary>
    /// Checks if the provided arguments contain a service command for AmneziaWG tunnel management.
    /// </summary>
    /// <param name="args">Command-line arguments to check.</param>
    /// <returns>True if the arguments were handled as a service command; false otherwise.</returns>
    public static bool ArgsCheck(string[] args)
    {
        // Exactly three arguments starting with "/service" are treated as a service-host
        // invocation; any other form is left to the caller.
        if (args.Length == 3 && args[0] == "/service")
        {
            Service.RunService(args[1], args[2]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Retrieves a list of IP addresses (peers) configured for the tunnel.
    /// </summary>
    /// <returns>A HashSet containing the IP addresses of the configured peers. Empty if not connected.</returns>
    public HashSet<string> GetPeers()
    {
        return _peersHashSet;
    }

    public override void EnableNativeLogging(string fileName, ILogger? logger = null)
    {
        _nativeLogFile = fileName;

        if (logger is not null && _logger is null)
            _logger = logger;

        // Without any logger native lines could not be written, so the file name is cleared and
        // the call fails.
        if (_logger is null)
        {
            _nativeLogFile = null;
            throw new InvalidOperationException("Logger is not initialized.");
        }

        _ringLogger ??= new Ringlogger(RingLogPath);
        _isReadingLogs = true;

        _logReaderThread = new Thread(() =>
        {
            // CursorAll makes the first read return the whole existing ring log, so the native log
            // file also gets entries written before logging was enabled.
            var cursor = Ringlogger.CursorAll;
            var buffer = new StringBuilder();

            // The loop polls every 500 ms and checks the flag only between reads, so
            // DisableNativeLogging can block in Join for up to one cycle.
            while (_isReadingLogs)
            {
                try
                {
                    foreach (var line in _ringLogger.FollowFromCursor(ref cursor))
                        buffer.AppendLine(line);

                    if (buffer.Length > 0)
                    {
                        Log(buffer.ToString(), string.Empty, _nativeLogFile);
                        buffer.Clear();
                    }

                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error while reading WireGuard logs: {ex.Message}");
                }
            }
        });

        _logReaderThread.Start();
    }

    public override void DisableNativeLogging()
    {
        // Calling this when logging is off, including from Dispose, does nothing.
        if (_isReadingLogs == false)
            return;

        try
        {
            _isReadingLogs = false;

            _logReaderThread?.Join();
            _logReaderThread = null;

            _ringLogger = null;
            _nativeLogFile = null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error while disabling WireGuard logging: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the WireGuard tunnel service 
    /// </summary>
    private void RemoveService()
    {
        int attempts = 3;
        bool failed = false;

        // Up to three attempts with 1.5 s between failures, about 4.5 s in total before the
        // fallback below.
        while (attempts-- > 0)
        {
            try
            {
                Service.Remove(_config.ConfigFilePath ?? "", true);
                State = VpnState.Disconnected;
                failed = false;
            }
            catch
            {
                failed = true;
                Thread.Sleep(1500);
                continue;
            }

            break;
        }

        if (failed)
        {
            // Last resort: kill the other processes of this application if the service could not be removed.
            try
            {
                // Other processes sharing this executable's name are killed, on the assumption
                // that they include the service host started with the "/service" arguments.
                var currentProcess = Process.GetCurrentProcess();
                var processes = Process
                    .GetProcessesByName(currentProcess.ProcessName)
                    .Where(p => p.Id != currentProcess.Id);

                Log("Failed to remove WireGuard Service. Killing process.");
                foreach (var process in processes)
                {
                    try { process.Kill(); } catch { /* ignored */ }
                }

                State = VpnState.Disconnected;

            }
            catch { /* ignored */ }
        }
    }

    private void StartBytesMonitoring()
    {
        // Any previous monitor is cancelled first so at most one sampling loop runs.
        StopBytesMonitoring();

        if (_bytesStatsInterval <= 0)
            return;

        // The baseline is taken now so the reported figures count only traffic since Connected,
        // not the interface's lifetime totals.
        CaptureSessionTrafficBaseline();
        _byteStatsTokenSource = new CancellationTokenSource();
        _byteStatsTask = MonitorBytesAsync(_byteStatsTokenSource.Token);
    }

    private void StopBytesMonitoring()
    {
        try
        {
            _byteStatsTokenSource?.Cancel();
            _byteStatsTokenSource?.Dispose();
            _byteStatsTokenSource = null;
            _byteStatsTask = null;
        }
        catch { /* ignored */ }
    }

    private bool PrepareDlls(string dllPath)
    {
        try
        {
            // Returns the first required file missing from dllPath, or null when all are present.
            var missingFile = Dlls
                .Select(dllName => (dllName, sourceFilePath: Path.Combine(dllPath, dllName)))
                .Where(t => !File.Exists(t.sourceFilePath))
                .Select(t => t.dllName)
                .FirstOrDefault();

            if (missingFile is not null)
                throw new FileNotFoundException($"File {missingFile} not found");

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a configuration file and extracts peer endpoint IP addresses.
    /// </summary>
    /// <param name="configFilePath">The path to the WireGuard configuration file.</param>
    /// <returns>A HashSet containing the extracted peer endpoint IP addresses.</returns>
    public HashSet<string> ReadPeerEndpoints(string configFilePath)
    {
        var endpoints = new HashSet<string>();
        bool isPeerSection = false;

        foreach (var line in File.ReadLines(configFilePath))
        {
            var trimmed = line.Trim();

            // Any section header ends the current peer section; only an exact "[Peer]" header
            // starts one.
            if (trimmed.StartsWith("["))
                isPeerSection = trimmed.Equals("[Peer]");
            else if (isPeerSection && trimmed.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))
            {
                var parts = trimmed.Split('=', 2);
                if (parts.Length == 2)
                {
                    var endpoint = parts[1].Trim().Split(':')[0];
                    endpoints.Add(endpoint);
                }
            }
        }

        return endpoints;
    }

    private (ulong rx, ulong tx) GetNetworkInterfaceTrafficStats(bool logWhenMissing = true)
    {
        var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(ni => ni.NetworkInterfaceType == (NetworkInterfaceType)53
                                  && ni.Name.IndexOf(_applicationName, StringComparison.InvariantCultureIgnoreCase) >= 0
                                  && ni.Description.IndexOf("WireGuard", StringComparison.InvariantCultureIgnoreCase) >= 0);

        if (networkInterface == null)
        {
            if (logWhenMissing)
                Log("AmneziaWG network interface not found.");
            // A missing adapter reads as zero traffic rather than an error.
            return (0, 0);
        }

        var ipStats = networkInterface.GetIPv4Statistics();
        return ((ulong)ipStats.BytesReceived, (ulong)ipStats.BytesSent);
    }

    private async Task MonitorBytesAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && State == VpnState.Connected)
        {
            try
            {
                var (rx, tx) = GetNetworkInterfaceTrafficStats();

                if (!_hasSessionTrafficBaseline)
                    CaptureSessionTrafficBaseline();

                // A counter below the baseline, as after the adapter is recreated, is reported as
                // zero instead of wrapping the unsigned subtraction.
                var deltaRx = rx >= _sessionRxBaseline ? rx - _sessionRxBaseline : 0UL;
                var deltaTx = tx >= _sessionTxBaseline ? tx - _sessionTxBaseline : 0UL;
                BytesReceived?.Invoke(this, new BytesResponseEventArgs(deltaRx, deltaTx));
                await Task.Delay(_bytesStatsInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch { /* ignored */ }
        }
    }

    private void ResetSessionTrafficBaseline()
    {
        _sessionRxBaseline = 0;
        _sessionTxBaseline = 0;
        _hasSessionTrafficBaseline = false;
    }

    private void CaptureSessionTrafficBaseline()
    {
        var (rx, tx) = GetNetworkInterfaceTrafficStats(false);
        _sessionRxBaseline = rx;
        _sessionTxBaseline = tx;
        _hasSessionTrafficBaseline = true;
    }

    private Ringlogger? CreateStateRinglogger()
    {
        try
        {
            return new Ringlogger(RingLogPath);
        }
        catch (Exception ex)
        {
            Log($"Failed to open AWG ring log '{RingLogPath}': {ex.Message}");
            return null;
        }
    }

    private static bool IsHandshakeFailureLine(string line)
    {
        return line.IndexOf("Retrying handshake", StringComparison.OrdinalIgnoreCase) >= 0 ||
               line.IndexOf("Handshake did not complete", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Processes one batch of freshly-read ring-log lines against the AWG
    /// handshake state machine.
    /// </summary>
    /// <remarks>
    /// Recognises these lines of interest:
    /// <list type="bullet">
    ///   <item>"Device closing" / "Shutting down" — sets the failure reason and stops processing.</item>
    ///   <item>"Startup complete" — latches the startup marker.</item>
    ///   <item>"Received handshake response" — marks the handshake as observed and sets
    ///         <paramref name="stabilizationDeadline"/> to a fresh
    ///         <see cref="_connectionStabilizationSeconds"/>-second window
    ///         (re-armed on every response).</item>
    ///   <item>"Retrying handshake" / "Handshake did not complete" — only handled when a
    ///         handshake was observed and no handshake response appeared earlier in the
    ///         same batch. Resets <paramref name="handshakeObserved"/> and clears the deadline.</item>
    /// </list>
    /// Returns true with the failure reason on device-shutdown markers, otherwise false.
    /// </remarks>
    private static bool TryProcessStartupBatch(
        IEnumerable<string> lines,
        ref bool startupCompleted,
        ref bool handshakeObserved,
        ref DateTime? stabilizationDeadline,
        out string? failureReason,
        out bool shouldLogStartupCompleted,
        out bool shouldLogHandshakeObserved,
        out bool shouldLogHandshakeReset)
    {
        failureReason = null;
        shouldLogStartupCompleted = false;
        shouldLogHandshakeObserved = false;
        shouldLogHandshakeReset = false;

        // True once a handshake response has been seen in this batch; a retry line after it in the
        // same batch is then treated as stale and does not undo the handshake.
        bool handshakeSeenInBatch = false;

        foreach (var line in lines)
        {
            // Shutdown markers win over everything else in the batch and end processing
            // immediately, so flags set by earlier lines in the same batch are still updated but
            // the caller disconnects.
            if (line.IndexOf("Device closing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Shutting down", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                failureReason = "AWG tunnel service is shutting down";
                return true;
            }

            // Latched once; later "Startup complete" lines neither change the flag nor request
            // another log message.
            if (line.IndexOf("Startup complete", StringComparison.OrdinalIgnoreCase) >= 0 && !startupCompleted)
            {
                startupCompleted = true;
                shouldLogStartupCompleted = true;
                continue;
            }

            if (line.IndexOf("Received handshake response", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                handshakeObserved = true;
                handshakeSeenInBatch = true;
                // Each response pushes the deadline out again, so Connected is reported only after
                // the stabilization window has passed without a reset. Example: responses at t=0
                // and t=3 give a deadline of t=8.
                stabilizationDeadline = DateTime.UtcNow.AddSeconds(_connectionStabilizationSeconds);
                shouldLogHandshakeObserved = true;
                shouldLogHandshakeReset = false;
                continue;
            }

            // Only a handshake that was already observed, and not renewed earlier in this batch,
            // is reset; a retry before any response is normal startup noise and is ignored.
            if (IsHandshakeFailureLine(line) &&
                handshakeObserved &&
                handshakeSeenInBatch == false)
            {
                handshakeObserved = false;
                stabilizationDeadline = null;
                shouldLogHandshakeReset = true;
            }
        }

        return false;
    }

    /// <summary>
    /// Monitors the connected AmneziaWG service: checks that the tunnel service is running,
    /// tails the AWG ring log for device-down markers and, when the ring log is unavailable,
    /// pings the private IP. Reports a detected tunnel loss by removing the service.
    /// </summary>
    private async Task MonitorServiceAsync(CancellationToken token)
    {
        // The service name is derived from the config file name without extension, matching how
        // Service.Add is given the same path.
        var serviceName = Path.GetFileNameWithoutExtension(_config!.ConfigFilePath);
        Ringlogger? logTail = CreateStateRinglogger();
        uint cursor = Ringlogger.CursorAll;

        if (logTail != null)
            logTail.FollowFromCursor(ref cursor);

        while (!token.IsCancellationRequested)
        {
            var serviceNameCheck = $"{Service.ServicePrefix}{serviceName}";

            if (token.IsCancellationRequested)
                break;

            // Open the SCM once for the whole poll cycle.
            nint scManager = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
            // If the SCM cannot be opened the loop retries at once with no delay.
            if (scManager == IntPtr.Zero)
                continue;

            try
            {
                // Open the service once and reuse the handle.
                nint serviceHandle = Win32.OpenService(scManager, serviceNameCheck, Win32.ServiceAccessRights.AllAccess);
                // A missing service or a non-running one is thrown as WireGuardServiceException,
                // which ends monitoring and, while still Connected, is handled as a tunnel loss.
                if (serviceHandle == IntPtr.Zero)
                    throw new WireGuardServiceException();

                try
                {
                    // First failure check: query service status.
                    var status = new Win32.ServiceStatus();
                    Win32.QueryServiceStatus(serviceHandle, status);

                    if (status.dwCurrentState != Win32.ServiceState.Running)
                        throw new WireGuardServiceException();

                    // Second failure check: ring-log scan.
                    if (logTail != null)
                    {
                        var newLines = logTail.FollowFromCursor(ref cursor);
                        if (newLines.Any(line =>
                                line.IndexOf("Device closing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                line.IndexOf("Shutting down", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            throw new TimeoutException("AWG peer lost liveness: AWG tunnel service is shutting down");
                        }
                    }
                    // Fallback failure check when the ring log is unavailable: ping the private IP.
                    else if (_config.PrivateIp != null)
                    {
                        bool wasPingOk = await PingEndpointAsync(token, _config.PrivateIp);
                        if (!wasPingOk)
                            throw new TimeoutException("PING attempts to private IP failed!");
                    }
                }
                finally
                {
                    Win32.CloseServiceHandle(serviceHandle);
                }

                // 2s per-iteration cadence.
                await Task.Delay(2000, token);
            }
            catch (WireGuardServiceException)
            {
                if (State == VpnState.Connected)
                {
                    Log("Detected VPN tunnel down: AWG tunnel service is not running");
                    RemoveService();
                }
                break;
            }
            catch (TimeoutException ex)
            {
                Log($"Detected VPN tunnel down: {ex.Message}");
                RemoveService();
                break;
            }
            catch (InvalidOperationException ex)
            {
                Log($"Error occured: {ex.Message}");
                State = VpnState.Disconnected;
                break;
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch
            {
                // Ignore transient polling errors.
            }
            finally
            {
                Win32.CloseServiceHandle(scManager);
            }
        }
    }

    private async Task<bool> PingEndpointAsync(CancellationToken token, string privateIp)
    {
        using var ping = new Ping();
        int successCount = 0;
        int failCount = 0;

        // Stops as soon as three pings succeed or three fail, with at most five tries. Example:
        // fail, ok, ok, ok gives true after four pings.
        for (int i = 0; i < 5 && successCount < 3 && failCount < 3; i++)
        {
            try
            {
                var reply = await ping.SendPingAsync(privateIp, _stateCheckDelay);
                if (reply.Status == IPStatus.Success)
                    successCount++;
                else
                    failCount++;
            }
            catch
            {
                failCount++;
            }

            if (i < 4)
                await Task.Delay(_stateCheckDelay, token);
        }

        // Success needs three replies; fewer, as after five tries with two successes, counts as a
        // failed check.
        return successCount >= 3;
    }

    /// <summary>
    /// Waits for the AWG handshake to complete and stabilize, then reports the connection
    /// as established and starts monitoring the tunnel service. Disconnects if the tunnel
    /// shuts down or the handshake does not complete in time.
    /// </summary>
    private async Task TailTransferAsync(CancellationToken token, string privateIp)
    {
        Ringlogger? logTail = CreateStateRinglogger();
        uint cursor = Ringlogger.CursorAll;

        // Skip the existing ring-log backlog so handshake lines left over from a previous session
        // cannot mark this connection as stable.
        if (logTail != null)
            logTail.FollowFromCursor(ref cursor);

        var handshakeCompleted = false;
        var startupCompleted = false;
        var handshakeStabilizationDeadline = (DateTime?)null;

        // --- BEGIN of HandShake waiting phase (resolve before the connecting timesout)---

        var pollingDeadline = DateTime.UtcNow.AddSeconds(_connectionTimeoutSeconds);

        while (!token.IsCancellationRequested)
        {
            // The overall deadline counts from entry to this method, so a handshake that keeps
            // being reset still fails after _connectionTimeoutSeconds.
            if (DateTime.UtcNow >= pollingDeadline)
            {
                Log($"Handshake with the VPN server failed to complete after {_connectionTimeoutSeconds} seconds - disconnecting");
                Disconnect();
                return;
            }

            var newLines = logTail?.FollowFromCursor(ref cursor);
            bool isLogEntryFound = newLines != null && newLines.Any();

            if (isLogEntryFound)
            {
                if (TryProcessStartupBatch(newLines!, ref startupCompleted, ref handshakeCompleted,
                        ref handshakeStabilizationDeadline, out var failureReason,
                        out var shouldLogStartupCompleted, out var shouldLogHandshakeObserved,
                        out var shouldLogHandshakeReset))
                {
                    Log($"Connection timed out: {failureReason}");
                    Disconnect();
                    return;
                }

                if (shouldLogStartupCompleted)
                    Log("AWG startup marker confirmed - tunnel is running");

                if (shouldLogHandshakeObserved)
                    Log("AWG handshake response observed - waiting for connection to stabilize");

                if (shouldLogHandshakeReset)
                    Log("AWG handshake was lost before stabilization elapsed - resuming handshake checks");
            }

            // Connected is set only from this point, after the handshake has held for the full
            // stabilization window; the 30-second polling deadline still applies while waiting
            // here.
            if (handshakeCompleted &&
                handshakeStabilizationDeadline.HasValue &&
                DateTime.UtcNow >= handshakeStabilizationDeadline.Value)
            {
                // --- END of HandShake waiting phase ---

                State = VpnState.Connected;

                // Start service monitoring while the connection is alive.
                _ = Task.Run(() => MonitorServiceAsync(token), token);
                return;
            }

            // Sleep only when nothing new was read, so a burst of log lines is drained without
            // delay.
            if (isLogEntryFound == false)
                await Task.Delay(500, token);
        }
    }

    /// <summary>
    /// Logging a message to the console and to a file.
    /// </summary>
    /// <param name="message">Message to log - the function appends a new line symbol to it.</param>
    /// <param name="prefix">Optional prefix - if null, set to [AmneziaWG].</param>
    /// <param name="fileName">Filename of the log file, if not set, it will use the default.</param>
    protected override void Log(string message, string? prefix = "[AmneziaWG]", string? fileName = null)
    {
        base.Log(message, prefix, fileName);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;


namespace beltetro.ellaLin.Core.Services;

public class AutoProtocolConnectService
{
    /// <summary>
    /// Upper bound in milliseconds for waiting on Disconnected between two failed attempts; after
    /// it the next attempt starts anyway.
    /// </summary>
    private const int DisconnectBetweenAttemptsTimeoutMs = 5000;

    /// <summary>
    /// Per-attempt wait budgets chosen by GetAttemptTimeout: XRay gets 20 s, WireGuard 15 s, and
    /// every other protocol 7 s.
    /// </summary>
    private static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(7);
    private static readonly TimeSpan XrayAttemptTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan WgAttemptTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long a new request waits for an already cancelled but still running cycle to release the
    /// semaphore before giving up.
    /// </summary>
    private static readonly TimeSpan CancelledCycleWaitTimeout = TimeSpan.FromSeconds(15);

    private readonly IVpnService _vpnService;
    private readonly ILogger _logger;
    /// <summary>
    /// Count of 1 lets only one cycle run at a time; it is released only in ConnectAutoAsync's
    /// innermost finally.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Token source of the latest cycle; it is replaced at the start of each cycle and read by
    /// Cancel.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// True from the start of a cycle until its finally block; Cancel uses it only to decide
    /// whether to log.
    /// </summary>
    public bool IsAutoConnecting { get; private set; }

    public AutoProtocolConnectService()
        : this(ServiceLocator.VpnService, ServiceLocator.Logger)
    {
    }

    internal AutoProtocolConnectService(IVpnService vpnService, ILogger logger)
    {
        _vpnService = vpnService;
        _logger = logger;
    }

    public void Cancel()
    {
        // Reads the field once so the null check and the Cancel call act on the same instance even
        // if a new cycle swaps it.
        var cts = _cts;
        if (cts is null || cts.IsCancellationRequested)
        {
            return;
        }

        if (IsAutoConnecting)
        {
            _logger.LogInformation("Auto-connect: cancel requested; the running cycle stops before its next attempt.");
        }

        // The loop checks the token between steps, and TryConnectAsync's wait is linked to it, so
        // a pending wait ends early and the attempt returns false.
        cts.Cancel();
    }

    internal static TimeSpan GetAttemptTimeout(VpnProtocol protocol)
        => protocol switch
        {
            VpnProtocol.XRay => XrayAttemptTimeout,
            VpnProtocol.WireGuard => WgAttemptTimeout,
            _ => DefaultAttemptTimeout
        };

    /// <summary>
    /// Runs one auto-connect cycle for the server and returns quietly if another live cycle is
    /// running; failures and cancellation are logged rather than thrown.
    /// </summary>
    public async Task ConnectAutoAsync(Server server)
    {
        // A zero-timeout wait succeeds only when no cycle holds the semaphore.
        if (!await _semaphore.WaitAsync(0))
        {
            var staleCts = _cts;
            // When busy, it waits only if the running cycle was already cancelled; a live cycle,
            // or a wait longer than 15 s, makes this request a no-op.
            if (staleCts is null || !staleCts.IsCancellationRequested
                || !await _semaphore.WaitAsync(CancelledCycleWaitTimeout))
            {
                _logger.LogInformation("Auto-connect: a cycle is already running; this request is ignored.");
                return;
            }
        }

        // Flags read by the finally block to decide which clean-up steps remain; each flag is set
        // once its step is done.
        var originalObfuscations = string.Empty;
        var hasOriginalObfuscations = false;
        var succeeded = false;
        var isProtocolRestored = false;
        var isFinishedMessageSent = false;
        var totalAttempts = 0;

        try
        {
            var cycleCts = new CancellationTokenSource();
            // Installs the new source and cancels any previous one, so a token from an earlier
            // cycle cannot keep an old loop running.
            Interlocked.Exchange(ref _cts, cycleCts)?.Cancel();
            var token = cycleCts.Token;

            IsAutoConnecting = true;
            // Saved before any attempt overwrites it, so the finally block can restore it when no
            // attempt succeeds.
            originalObfuscations = SettingsProvider.Instance.GetSetting("Obfuscations", string.Empty);
            // The last successful pair comes first, then the priority entries; OpenVPN pairs may
            // be moved last.
            var attempts = MoveOpenVpnLastWhileTapRestartPending(BuildAttemptList());
            // No settings have been changed yet, so the restore flags are set without calling
            // RestoreAutoProtocol; the finished message carries 0/0.
            if (attempts.Count == 0)
            {
                _logger.LogInformation("Auto-connect: no priority entries found.");
                IsAutoConnecting = false;
                SendAttemptMessage(0, 0, string.Empty, string.Empty, true);
                isFinishedMessageSent = true;
                isProtocolRestored = true;
                return;
            }

            hasOriginalObfuscations = true;
            totalAttempts = attempts.Count;

            for (var i = 0; i < attempts.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                var attempt = attempts[i];
                var currentAttempt = i + 1;

                ApplyProtocolAndObfuscations(attempt);

                var protocolCode = GetShortProtocolCode(attempt.ParsedProtocol);
                // The progress message uses underscores, so "chameleon-2" becomes "chameleon_2";
                // the log line keeps the stored names.
                var obfCodes = string.Join(",", attempt.Obfuscation.Select(o => o.Replace('-', '_')));
                _logger.LogInformation($"Auto-connect: attempt {currentAttempt}/{totalAttempts} — {attempt.Protocol} [{string.Join(", ", attempt.Obfuscation)}]");

                SendAttemptMessage(currentAttempt, totalAttempts, protocolCode, obfCodes, false);

                var connected = await TryConnectAsync(server, token, attempt.ParsedProtocol);
                if (connected)
                {
                    succeeded = true;
                    _logger.LogInformation($"Auto-connect: connected on attempt {currentAttempt}/{totalAttempts}.");
                    SaveSuccessfulConfig(attempt);
                    RestoreAutoProtocol();
                    isProtocolRestored = true;
                    SendAttemptMessage(currentAttempt, totalAttempts, protocolCode, obfCodes, true);
                    isFinishedMessageSent = true;
                    return;
                }

                // Checked again after the attempt, so a cancel during the wait does not lead to a
                // disconnect-and-wait.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // A failed attempt may leave the tunnel active; it is disconnected and given up to
                // 5 s to reach Disconnected before the next pair, and this wait also ends on
                // cancel.
                if (_vpnService.CurrentState.IsActive())
                {
                    _vpnService.Disconnect();
                    await WaitForStateAsync(VpnState.Disconnected, DisconnectBetweenAttemptsTimeoutMs, token);
                }
            }

            _logger.LogInformation(token.IsCancellationRequested
                ? "Auto-connect: cancelled."
                : "Auto-connect: all attempts exhausted.");
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Auto-connect: cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError("Auto-connect: cycle failed: " + ex.Message);
        }
        finally
        {
            // The inner try keeps a failing restore step from skipping the semaphore release
            // below.
            try
            {
                if (!isProtocolRestored)
                {
                    RestoreAutoProtocol();
                }

                // Runs only when attempts had begun and none succeeded; the saved string is sent
                // back through the settings-change message.
                if (hasOriginalObfuscations && !succeeded)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
                        "Obfuscations",
                        originalObfuscations));
                }

                if (!isFinishedMessageSent)
                {
                    // Current is 0 to mark a finished cycle without a connected attempt.
                    SendAttemptMessage(0, totalAttempts, string.Empty, string.Empty, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Auto-connect: restoring settings after the cycle failed: " + ex.Message);
            }
            finally
            {
                IsAutoConnecting = false;
                // Released in the innermost finally, so a throwing restore step still frees the
                // next cycle.
                _semaphore.Release();

                try
                {
                    // Refreshed after every cycle that held the semaphore, since protocol and
                    // connection state may have changed.
                    ProviderLocator.KillSwitchProvider.Refresh();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Auto-connect: kill switch refresh after the cycle failed: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Resets the stored Protocol to Automatic and broadcasts the change so listeners see the same
    /// value.
    /// </summary>
    private static void RestoreAutoProtocol()
    {
        // Auto mode writes the concrete tried protocol into settings; set it back to Automatic.
        SettingsProvider.Instance.SetSetting(
            "Protocol",
            (byte)VpnProtocol.Automatic,
            false);
        WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(
            "Protocol",
            (byte)VpnProtocol.Automatic,
            false));
    }

    private class AutoConnectPriorityJson
    {
        [JsonPropertyName("protocol-obfuscation")]
        public List<AutoConnectEntry>? ProtocolObfuscation { get; set; }

        [JsonPropertyName("updateDate")]
        public string? UpdateDate { get; set; }
    }

    internal class AutoConnectEntry
    {
        [JsonPropertyName("protocol")]
        public string Protocol { get; set; } = string.Empty;

        [JsonPropertyName("obfuscation")]
        public List<string> Obfuscation { get; set; } = [];

        [JsonIgnore]
        public VpnProtocol ParsedProtocol { get; private set; }

        public bool TryParse()
        {
            if (!Enum.TryParse<VpnProtocol>(Protocol, true, out var protocol)
                || protocol == VpnProtocol.Automatic
                || Obfuscation.Count == 0
                || !Constants.SupportedObfuscations.TryGetValue(protocol, out var supportedObfs))
            {
                return false;
            }

            for (var i = 0; i < Obfuscation.Count; i++)
            {
                // Hyphens become underscores before a case-insensitive parse, so hyphenated and
                // underscored spellings parse the same way.
                if (!Enum.TryParse<VpnObfuscation>(Obfuscation[i].Replace('-', '_'), true, out var obfuscation))
                {
                    return false;
                }

                var name = obfuscation.ToString();
                if (!supportedObfs.Contains(name))
                {
                    return false;
                }

                Obfuscation[i] = name;
            }

            ParsedProtocol = protocol;
            Protocol = protocol.ToString();
            return true;
        }
    }

    /// <summary>
    /// Builds the ordered, de-duplicated attempt list; entries that fail TryParse are dropped.
    /// </summary>
    private List<AutoConnectEntry> BuildAttemptList()
    {
        var result = new List<AutoConnectEntry>();
        var uniqueAttempts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddIfUnique(AutoConnectEntry entry)
        {
            if (!entry.TryParse())
            {
                return;
            }

            var signature = $"{entry.ParsedProtocol}:{string.Join('|',
                entry.Obfuscation.OrderBy(obfuscation => obfuscation, StringComparer.OrdinalIgnoreCase))}";
            if (uniqueAttempts.Add(signature))
            {
                result.Add(entry);
            }
        }

        // Written by SaveSuccessfulConfig as a '|'-joined list; it is added first so the last
        // working pair is tried first.
        var lastProto = SettingsProvider.Instance.GetSetting<string>("LastSuccessfulAutoProtocol", string.Empty);
        var lastObfsRaw = SettingsProvider.Instance.GetSetting<string>("LastSuccessfulAutoObfuscations", string.Empty);

        if (!string.IsNullOrWhiteSpace(lastProto) && !string.IsNullOrWhiteSpace(lastObfsRaw))
        {
            var lastEntry = new AutoConnectEntry
            {
                Protocol = lastProto,
                Obfuscation = lastObfsRaw.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            };
            AddIfUnique(lastEntry);
        }

        var priorityJson = SettingsProvider.Instance.GetSetting("AutoConnectPriority", string.Empty);
        if (string.IsNullOrWhiteSpace(priorityJson))
        {
            // Built-in priority list used when the setting is empty or whitespace.
            priorityJson = @"{""protocol-obfuscation"":[{""protocol"":""ovpn_udp"",""obfuscation"":[""chameleon-2""]},{""protocol"":""wg"",""obfuscation"":[""awg2s4""]},{""protocol"":""xray"",""obfuscation"":[""vless""]},{""protocol"":""ovpn_tcp"",""obfuscation"":[""pure-ws""]}],""updateDate"":""1767798281362""}";
        }

        if (!string.IsNullOrWhiteSpace(priorityJson))
        {
            try
            {
                // A malformed setting is logged, and the list then holds at most the last
                // successful entry.
                var jsonObj = JsonSerializer.Deserialize<AutoConnectPriorityJson>(priorityJson);
                if (jsonObj?.ProtocolObfuscation is { Count: > 0 } list)
                {
                    foreach (var item in list)
                    {
                        AddIfUnique(item);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse auto-connect priority: " + ex.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// Moves OpenVPN pairs to the end while a TAP adapter restart is pending; otherwise it returns
    /// the list unchanged.
    /// </summary>
    private List<AutoConnectEntry> MoveOpenVpnLastWhileTapRestartPending(List<AutoConnectEntry> attempts)
    {
        if (!OpenVpnProcessGuard.IsTapRestartPending)
        {
            return attempts;
        }

        var openVpnAttempts = attempts.Where(attempt =>
            attempt.ParsedProtocol is VpnProtocol.OpenVPN or VpnProtocol.OpenVPNTcp).ToList();
        // Returns the list unchanged when none or all of the pairs are OpenVPN, since reordering
        // would change nothing.
        if (openVpnAttempts.Count == 0 || openVpnAttempts.Count == attempts.Count)
        {
            return attempts;
        }

        _logger.LogInformation($"Auto-connect: the TAP adapter waits for a Windows restart; moving {openVpnAttempts.Count} OpenVPN attempt(s) to the end.");
        // The reorder is stable within both groups, e.g. [OpenVPN, WireGuard, OpenVPNTcp, XRay]
        // becomes [WireGuard, XRay, OpenVPN, OpenVPNTcp].
        return attempts.Where(attempt => !openVpnAttempts.Contains(attempt)).Concat(openVpnAttempts).ToList();
    }

    private void ApplyProtocolAndObfuscations(AutoConnectEntry entry)
    {
        SettingsProvider.Instance.SetSetting("Protocol", (byte)entry.ParsedProtocol, false);
        WeakReferenceMessenger.Default.Send(new SettingsChangedMessage("Protocol", (byte)entry.ParsedProtocol, false));

        var sortedObfs = string.Join('|', entry.Obfuscation.Select(o => o.Replace('-', '_')));
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", sortedObfs));
    }

    /// <summary>
    /// Returns true only when both the service state and the displayed state are Connected within
    /// the protocol's budget. It returns false on a connect error, cancellation, timeout, or a
    /// Disconnected that follows Connecting.
    /// </summary>
    private async Task<bool> TryConnectAsync(Server server, CancellationToken token, VpnProtocol protocol)
    {
        // Completed by whichever signal comes first; asynchronous continuations keep the awaiting
        // code off the thread that raises the event.
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sawConnecting = 0;
        // A fresh recipient object means UnregisterAll in the finally block removes only this
        // attempt's handler.
        var recipient = new object();

        void OnStateReceived(object? sender, VpnState state)
        {
            if (state == VpnState.Connecting)
            {
                Interlocked.Exchange(ref sawConnecting, 1);
            }
            else if (state == VpnState.Disconnected && Volatile.Read(ref sawConnecting) != 0)
            {
                // An attempt that was already connecting has failed; try the next one.
                // Disconnect signals before any connecting state are ignored.
                result.TrySetResult(false);
            }
        }

        _vpnService.StateReceived += OnStateReceived;
        // Success is taken from the displayed-state message, while StateReceived only reports
        // failure.
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(recipient, (_, message) =>
        {
            if (message.NewState == VpnState.Connected)
            {
                result.TrySetResult(true);
            }
        });

        try
        {
            if (token.IsCancellationRequested)
            {
                return false;
            }

            try
            {
                await _vpnService.ConnectAsync(server);
            }
            catch (Exception ex)
            {
                _logger.LogError("Auto-connect: ConnectAsync threw: " + ex.Message);
                return false;
            }

            if (token.IsCancellationRequested)
            {
                return false;
            }

            // Already connected before a signal arrived.
            if (IsConnectionUsable())
            {
                return true;
            }

            var budget = GetAttemptTimeout(protocol);
            // Linked to the cycle token, so either a user cancel or the budget ends the wait, e.g.
            // a WireGuard attempt waits at most 15 s.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(budget);
            try
            {
                var connected = await result.Task.WaitAsync(timeoutCts.Token);
                // A true result still needs no cancel and both states Connected at this moment.
                return connected && !token.IsCancellationRequested && IsConnectionUsable();
            }
            catch (OperationCanceledException)
            {
                // Tells a user cancel apart from budget expiry; on expiry the connection may still
                // have come up without a message.
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                if (IsConnectionUsable())
                {
                    return true;
                }

                _logger.LogInformation(
                    $"Auto-connect: {protocol} was not connected within {budget.TotalSeconds:0} s " +
                    $"(state {_vpnService.CurrentState}, displayed {_vpnService.DisplayedVpnState}).");
                return false;
            }
        }
        finally
        {
            // The handlers are removed so later attempts cannot complete this attempt's source.
            _vpnService.StateReceived -= OnStateReceived;
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
        }
    }

    private bool IsConnectionUsable()
        => _vpnService.CurrentState == VpnState.Connected
           && _vpnService.DisplayedVpnState == VpnState.Connected;

    /// <summary>
    /// Polls every 100 ms and returns silently on timeout or cancel, so callers cannot tell which
    /// happened; 5000 ms allows about 50 polls.
    /// </summary>
    private async Task WaitForStateAsync(VpnState targetState, int timeoutMs, CancellationToken token)
    {
        var deadline = DateTimeOffset.Now.AddMilliseconds(timeoutMs);
        try
        {
            while (_vpnService.CurrentState != targetState && DateTimeOffset.Now < deadline && !token.IsCancellationRequested)
            {
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // expected when user cancels
        }
    }

    /// <summary>
    /// Stores the pair in the '|'-joined form that BuildAttemptList splits back into a list.
    /// </summary>
    private void SaveSuccessfulConfig(AutoConnectEntry entry)
    {
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastSuccessfulAutoProtocol", entry.Protocol));
        var sortedObfs = string.Join('|', entry.Obfuscation.Select(o => o.Replace('-', '_')));
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastSuccessfulAutoObfuscations", sortedObfs));
    }

    /// <summary>
    /// Progress message; a current value of 0 with isFinished true means no attempt connected or
    /// none were made.
    /// </summary>
    private static void SendAttemptMessage(int current, int total, string protocolCode, string obfCodes, bool isFinished)
    {
        WeakReferenceMessenger.Default.Send(new AutoConnectAttemptMessage(
            current,
            total,
            protocolCode,
            obfCodes,
            isFinished));
    }

    /// <summary>
    /// Two-letter codes for the progress message; any other protocol gives "??".
    /// </summary>
    private static string GetShortProtocolCode(VpnProtocol protocol)
    {
        return protocol switch
        {
            VpnProtocol.OpenVPNTcp => "ot",
            VpnProtocol.OpenVPN => "ou",
            VpnProtocol.WireGuard => "wg",
            VpnProtocol.XRay => "xr",
            VpnProtocol.PPTP => "pp",
            VpnProtocol.L2TP => "l2",
            _ => "??"
        };
    }
}

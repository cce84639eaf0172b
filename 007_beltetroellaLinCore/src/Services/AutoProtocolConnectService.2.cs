using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Core.Services;

public class AutoProtocolConnectService
{
    private class AutoConnectPriorityJson
    {
        [JsonPropertyName("protocol-obfuscation")]
        public List<AutoConnectEntry> ProtocolObfuscation { get; set; }

        [JsonPropertyName("updateDate")]
        public string UpdateDate { get; set; }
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
            if (!Enum.TryParse<VpnProtocol>(Protocol, ignoreCase: true, out var protocol) || protocol == VpnProtocol.Default)
            {
                return false;
            }

            if (Obfuscation.Count == 0)
            {
                return false;
            }

            foreach (var obf in Obfuscation)
            {
                if (!Enum.TryParse<VpnObfuscation>(obf.Replace('-', '_'), ignoreCase: true, out _))
                {
                    return false;
                }
            }

            ParsedProtocol = protocol;
            return true;
        }
    }

    /// <summary>
    /// Per-attempt limit, counted from when ConnectAsync returns; for Xray the extra connection
    /// check shares the same window.
    /// </summary>
    private const int AttemptTimeoutMs = 7000;

    private readonly ILogger _logger = ServiceLocator.Logger;
    private readonly IVpnService _vpnService;
    /// <summary>
    /// Admits one auto-connect run at a time; ConnectAutoAsync never waits on it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Token source of the current run; Cancel signals it, and the loop stops at its next check or
    /// when a pending wait ends.
    /// </summary>
    private CancellationTokenSource? _cts;

    public bool IsAutoConnecting { get; private set; }

    public AutoProtocolConnectService()
    {
        _vpnService = ServiceLocator.VpnService;
    }

    public void Cancel() => _cts?.Cancel();

    public async Task ConnectAutoAsync(Server server)
    {
        // A zero timeout makes this a try-acquire: a second call while a run is active returns at
        // once without doing anything.
        if (!await _semaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            IsAutoConnecting = true;

            var attempts = BuildAttemptList();
            if (attempts.Count == 0)
            {
                _logger.LogInformation("Auto-connect: no priority entries found.");
                IsAutoConnecting = false;
                // With nothing to try, completion is reported as 0 of 0 with empty codes.
                SendAttemptMessage(0, 0, string.Empty, string.Empty, true);
                return;
            }

            var totalAttempts = attempts.Count;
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
                // Codes for the message use underscores and commas, e.g. ["pure-ws"] gives
                // "pure_ws".
                var obfCodes = string.Join(",", attempt.Obfuscation.Select(o => o.Replace('-', '_')));
                _logger.LogInformation(
                    $"Auto-connect: attempt {currentAttempt}/{totalAttempts} — {attempt.Protocol} [{string.Join(", ", attempt.Obfuscation)}]");
                SendAttemptMessage(currentAttempt, totalAttempts, protocolCode, obfCodes, isFinished: false);

                if (await TryConnectAsync(server, token, attempt.ParsedProtocol))
                {
                    _logger.LogInformation($"Auto-connect: connected on attempt {currentAttempt}/{totalAttempts}.");

                    SaveSuccessfulConfig(attempt);
                    // After success the Protocol setting is put back to Default and the change
                    // broadcast; the winning pair is kept only in the LastSuccessful keys.
                    SettingsProvider.Instance.SetSetting(nameof(AppSettings.Protocol), (byte)VpnProtocol.Default);
                    WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(AppSettings.Protocol), (byte)VpnProtocol.Default, false));

                    SendAttemptMessage(currentAttempt, totalAttempts, protocolCode, obfCodes, isFinished: true);
                    return;
                }

                if (token.IsCancellationRequested)
                {
                    break;
                }

                // A failed attempt can leave the service active; it is disconnected and given up
                // to 5 s to reach Disconnected before the next pair is applied.
                if (_vpnService.CurrentState.IsActive())
                {
                    _vpnService.Disconnect();
                    await WaitForStateAsync(VpnState.Disconnected, 5000, token);
                }
            }

            _logger.LogInformation("Auto-connect: all attempts exhausted or cancelled.");
            SettingsProvider.Instance.SetSetting(nameof(AppSettings.Protocol), (byte)VpnProtocol.Default);
            WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(AppSettings.Protocol), (byte)VpnProtocol.Default, false));
            // A current value of 0 with isFinished true marks a run that ended without a
            // connection, whether by exhaustion or cancellation.
            SendAttemptMessage(0, totalAttempts, string.Empty, string.Empty, isFinished: true);
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions, so the flag clears
            // and the semaphore is released.
            IsAutoConnecting = false;
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns the ordered attempts: the cached last successful pair, if both keys are set and it
    /// validates, then every valid entry of the priority JSON in order. The cached pair stays in
    /// the JSON list too, so it can be tried twice. A JSON parse error is logged and leaves only
    /// the cached entry, if any.
    /// </summary>
    private List<AutoConnectEntry> BuildAttemptList()
    {
        var entries = new List<AutoConnectEntry>();

        var lastProtocol = SettingsProvider.Instance.GetSetting<string?>("LastSuccessfulAutoProtocol", null);
        var lastObfuscations = SettingsProvider.Instance.GetSetting<string?>("LastSuccessfulAutoObfuscations", null);
        if (!string.IsNullOrWhiteSpace(lastProtocol) && !string.IsNullOrWhiteSpace(lastObfuscations))
        {
            var cached = new AutoConnectEntry
            {
                Protocol = lastProtocol,
                Obfuscation = [.. lastObfuscations.Split('|', StringSplitOptions.RemoveEmptyEntries)]
            };
            if (cached.TryParse())
            {
                entries.Add(cached);
            }
        }

        var priorityJson = SettingsProvider.Instance.GetSetting<string?>("AutoConnectPriority", string.Empty);
        
        
        if (string.IsNullOrWhiteSpace(priorityJson))
        {
            // Built-in priority of four entries, used when no setting is stored.
            priorityJson = "{\"protocol-obfuscation\":[{\"protocol\":\"ovpn_udp\",\"obfuscation\":[\"chameleon-2\"]},{\"protocol\":\"wg\",\"obfuscation\":[\"awg2s4\"]},{\"protocol\":\"xray\",\"obfuscation\":[\"vless\"]},{\"protocol\":\"ovpn_tcp\",\"obfuscation\":[\"pure-ws\"]}],\"updateDate\":\"1767798281362\"}";
        }

        if (!string.IsNullOrWhiteSpace(priorityJson))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<AutoConnectPriorityJson>(priorityJson);
                if (parsed?.ProtocolObfuscation is { Count: > 0 })
                {
                    foreach (var entry in parsed.ProtocolObfuscation)
                    {
                        if (entry.TryParse())
                        {
                            entries.Add(entry);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse auto-connect priority: {ex.Message}");
            }
        }

        return entries;
    }

    private void ApplyProtocolAndObfuscations(AutoConnectEntry entry)
    {
        SettingsProvider.Instance.SetSetting(nameof(AppSettings.Protocol), (byte)entry.ParsedProtocol);
        WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(AppSettings.Protocol), (byte)entry.ParsedProtocol, false));

        // Stored as a '|'-joined list with underscores, e.g. ["chameleon-2"] becomes
        // "chameleon_2". Unlike Protocol, this setting is changed by sending ChangeSettingsMessage
        // rather than set directly.
        var storageString = string.Join('|', entry.Obfuscation.Select(o => o.Replace('-', '_')));
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(AppSettings.Obfuscations), storageString));
    }

    /// <summary>
    /// Returns true only when Connected arrives within the window; for Xray the provider's check
    /// against the server's LanIp must also pass within the same window.
    /// </summary>
    private async Task<bool> TryConnectAsync(Server server, CancellationToken token, VpnProtocol protocol)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // StateReceived handler.
        var tcs = new TaskCompletionSource<VpnState>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Only the first Connected or Disconnected state settles the result; other states and
        // later ones are ignored.
        void OnStateChanged(object? sender, VpnState state)
        {
            if (state is VpnState.Connected or VpnState.Disconnected)
            {
                tcs.TrySetResult(state);
            }
        }

        // Subscribed before ConnectAsync so a state raised during that call is not missed; the
        // finally always unsubscribes.
        _vpnService.StateReceived += OnStateChanged;
        try
        {
            await _vpnService.ConnectAsync(server);

            // Linked to the run token, so either the 7 s limit or Cancel ends the wait.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(AttemptTimeoutMs);

            try
            {
                var state = await tcs.Task.WaitAsync(timeoutCts.Token);
                if (state != VpnState.Connected)
                {
                    return false;
                }

                if (protocol != VpnProtocol.Xray)
                {
                    return true;
                }

                try
                {
                    return await ProviderLocator.XrayProvider
                        .CheckXrayConnectionAsync(server?.LanIp ?? string.Empty)
                        .WaitAsync(timeoutCts.Token);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // On timeout or cancellation, a non-Xray attempt still counts if the service
                // reports Connected at this moment; Xray never counts without its check.
                return _vpnService.CurrentState == VpnState.Connected && protocol != VpnProtocol.Xray;
            }
        }
        finally
        {
            _vpnService.StateReceived -= OnStateChanged;
        }
    }

    private async Task WaitForStateAsync(VpnState targetState, int timeoutMs, CancellationToken token)
    {
        // Returns when the state matches, the deadline passes or the token fires, without
        // reporting which.
        var deadline = DateTimeOffset.Now.AddMilliseconds(timeoutMs);
        while (_vpnService.CurrentState != targetState && DateTimeOffset.Now < deadline && !token.IsCancellationRequested)
        {
            // Polls every 100 ms. When the token is cancelled, the wait ends early without
            // throwing.
            try
            {
                await Task.Delay(100, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void SaveSuccessfulConfig(AutoConnectEntry entry)
    {
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastSuccessfulAutoProtocol", entry.Protocol));
        var obfString = string.Join('|', entry.Obfuscation.Select(o => o.Replace('-', '_')));
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastSuccessfulAutoObfuscations", obfString));
    }

    private static void SendAttemptMessage(int current, int total, string protocolCode, string obfCodes, bool isFinished)
    {
        WeakReferenceMessenger.Default.Send(
            new AutoConnectAttemptMessage(current, total, protocolCode, obfCodes, isFinished));
    }

    /// <summary>
    /// Two-letter codes for the attempt message; unmapped protocols give "??".
    /// </summary>
    private static string GetShortProtocolCode(VpnProtocol protocol) => protocol switch
    {
        VpnProtocol.OpenVpnTcp => "ot",
        VpnProtocol.OpenVpnUdp => "ou",
        VpnProtocol.WireguardUdp => "wg",
        VpnProtocol.Xray => "xr",
        VpnProtocol.Pptp => "pp",
        VpnProtocol.L2tp => "l2",
        _ => "??"
    };
}

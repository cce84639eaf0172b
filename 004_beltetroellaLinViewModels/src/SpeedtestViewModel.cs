/*
 * Backs a speed-test screen: it turns the shared country/server source into one `ServersPingModel`
 * per server, shows them in a user-chosen order and tests them one at a time. `Servers` is the
 * master list and `DisplayedServers` is the sorted view; both hold the same model instances. A
 * server is queued by setting `IsQueued` on its model. `ProcessQueueAsync` keeps taking the first
 * queued displayed model and testing it under a shared cancellation token until nothing is queued
 * or the state becomes Paused. Messenger handlers clear everything on sign-out, merge reloaded
 * server lists, pause while a VPN connects, and stop and offer a restart when the network changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using VpnManager.Abstracts.Entities;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Application = System.Windows.Application;

namespace beltetro.ellaLin.ViewModels;

public class SpeedtestViewModel : ObservableObject
{
    private SortOrder _sortOrder;
    private SpeedtestSortType _sortType;
    private SpeedtestState _speedtestState;
    private CancellationTokenSource? _cancellationTokenSource;
    private ServersPingModel? _checkingServer;
    private bool _isQueueProcessing;
    private bool _isNetworkChangedDialogShown;
    /// <summary>
    /// True while the processing loop runs or any model still carries the queue flag, so a paused
    /// queue also counts as active.
    /// </summary>
    private bool IsQueueActive => _isQueueProcessing || Servers.Any(s => s.IsQueued);
    public List<ServersPingModel> Servers { get; } = [];
    public ObservableCollection<ServersPingModel> DisplayedServers { get; } = [];
    /// <summary>
    /// Each label is looked up in the application resources each time it is read and is empty if
    /// the key is missing; the attached enum value identifies the option.
    /// </summary>
    public ObservableCollection<ObservableString<FilterEnum>> PingFilterOptions { get; } =
    [
        new(() => Application.Current.TryFindResource("Alphabetic")?.ToString() ?? string.Empty)
        {
            AdditionalData = FilterEnum.Alphabetically
        },
        new(() => Application.Current.TryFindResource("LowPing")?.ToString() ?? string.Empty)
        {
            AdditionalData = FilterEnum.LowPing
        },
        new(() => Application.Current.TryFindResource("HighDownloadSpeed")?.ToString() ?? string.Empty)
        {
            AdditionalData = FilterEnum.HighDownloadSpeed
        }
    ];

    /// <summary>
    /// Network identifier captured each time queue processing starts; network-change messages are
    /// compared against it.
    /// </summary>
    private string _initialWifiSsid = string.Empty;
    /// <summary>
    /// Bursts of network-change messages are passed through this 1.5-second debouncer before the
    /// dialog path runs.
    /// </summary>
    private Debouncer _debouncer = new(TimeSpan.FromMilliseconds(1500));
    public SpeedtestViewModel()
    {
        // Works on a copy of the shared source; if copying fails, `CopyServers` returns null and
        // `UpdateServers` does nothing, leaving the list empty.
        UpdateServers(CopyServers(ServiceLocator.ServersService.ServersSource));
        SortCommand = new RelayCommand<SpeedtestSortType>(SortExecute);
        TestAllCommand = new RelayCommand(TestAllExecute);
        ClearAllCommand = new AsyncRelayCommand(ClearAllExecuteAsync);
        TestServerCommand = new RelayCommand<ServersPingModel>(TestServerExecute);

        // Registrations are weak, so the messenger does not keep this view model alive.
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
        WeakReferenceMessenger.Default.Register<NetworkIdentifierChangedMessage>(this, OnNetworkIdChanged);
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
    }
    public IRelayCommand SortCommand { get; }
    public IRelayCommand TestAllCommand { get; }
    public IRelayCommand ClearAllCommand { get; }
    public IRelayCommand TestServerCommand { get; }
    public SpeedtestSortType SortType
    {
        get => _sortType;
        set => SetProperty(ref _sortType, value);
    }
    public SortOrder SortOrder
    {
        get => _sortOrder;
        set
        {
            // `SortDirectionText` is derived from the order, so bindings to it must be told it
            // changed too.
            if (SetProperty(ref _sortOrder, value))
                OnPropertyChanged(nameof(SortDirectionText));
        }
    }
    public string SortDirectionText
    {
        get => SortOrder switch
        {
            SortOrder.Ascending => Application.Current.TryFindResource("SortAscendingString")?.ToString() ?? string.Empty,
            SortOrder.Descending => Application.Current.TryFindResource("SortDescendingString")?.ToString() ?? string.Empty,
            _ => string.Empty
        };
    }

    public SpeedtestState SpeedtestState
    {
        get => _speedtestState;
        set
        {
            if (SetProperty(ref _speedtestState, value))
                OnPropertyChanged(nameof(TestAllButtonName));
        }
    }

    public string TestAllButtonName
    {
        // Queued shows Pause, Paused shows Continue, and any other state shows Test all, with
        // English fallbacks when a resource key is missing.
        get => SpeedtestState switch
        {
            SpeedtestState.Queued => Application.Current.TryFindResource("Pause")?.ToString() ?? "Pause",
            SpeedtestState.Paused => Application.Current.TryFindResource("Continue")?.ToString() ?? "Continue",
            _ => Application.Current.TryFindResource("TestAll")?.ToString() ?? "Test all"
        };
    }

    /// <summary>
    /// Replaces the visible contents wholesale; the models themselves are not copied, so results
    /// shown stay tied to `Servers`.
    /// </summary>
    public void UpdateDisplayedServers(List<ServersPingModel> sortedServers)
    {
        DisplayedServers.Clear();
        foreach (var server in sortedServers)
        {
            DisplayedServers.Add(server);
        }
    }

    /// <summary>
    /// Sorts by country, then city, then code letters, then code number, all in the same direction.
    /// For a name such as "Germany, Frankfurt DE12" this gives country "Germany", city "Frankfurt",
    /// letters "DE" and number 12. A region with no trailing code, such as "Frankfurt", gives
    /// letters "" and number `int.MaxValue`. In ascending order such servers therefore come after
    /// the coded ones of the same city.
    /// </summary>
    public List<ServersPingModel> GetSortedServersByLocation(SortOrder sortOrder)
    {
        var servers = Servers.Select(s =>
        {
            // Splits only at the first comma, so any later commas stay in the region part.
            var nameParts = s.Name.Split(',', 2);
            var country = nameParts[0].Trim();
            var region = nameParts.Length > 1 ? nameParts[1].Trim() : "";
            // The lazy first group lets the optional trailing "letters+digits" word be split off.
            // If there is no such word, the first group takes the whole region.
            var match = Regex.Match(region, @"^(.*?)(?:\s+([A-ZА-Яа-яa-zа-я]*)(\d+))?$");
            var city = match.Groups[1].Value.Trim();
            var codeLetters = match.Groups[2].Success ? match.Groups[2].Value.Trim() : "";
            var codeNumber = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : int.MaxValue;

            return new
            {
                Server = s,
                Country = country,
                City = city,
                CodeLetters = codeLetters,
                CodeNumber = codeNumber
            };
        });

        var sortedServers = sortOrder == SortOrder.Ascending
            ? servers.OrderBy(x => x.Country)
            : servers.OrderByDescending(x => x.Country);

        sortedServers = sortOrder == SortOrder.Ascending
            ? sortedServers.ThenBy(x => x.City)
            : sortedServers.ThenByDescending(x => x.City);

        sortedServers = sortOrder == SortOrder.Ascending
            ? sortedServers.ThenBy(x => x.CodeLetters)
            : sortedServers.ThenByDescending(x => x.CodeLetters);

        sortedServers = sortOrder == SortOrder.Ascending
            ? sortedServers.ThenBy(x => x.CodeNumber)
            : sortedServers.ThenByDescending(x => x.CodeNumber);

        return sortedServers.Select(x => x.Server).ToList();
    }

    /// <summary>
    /// Choosing a new column starts at Ascending. Choosing the same column flips Ascending to
    /// Descending, and flips Descending or None to Ascending.
    /// </summary>
    private void SortExecute(SpeedtestSortType sortType)
    {
        var lastOrder = SortOrder;
        // Resetting to None first makes the next assignment always a real change, so a change
        // notification is raised even when the final order equals the previous one.
        SortOrder = SortOrder.None;

        if (sortType != SortType)
        {
            SortOrder = SortOrder.Ascending;
        }
        else
        {
            SortOrder = lastOrder == SortOrder.Ascending
                ? SortOrder.Descending
                : SortOrder.Ascending;
        }

        SortType = sortType;

        // A sort type not listed here updates `SortType` and `SortOrder` but leaves the displayed
        // order untouched.
        switch (SortType)
        {
            case SpeedtestSortType.Location:
                var sortedServersByLocation = GetSortedServersByLocation(SortOrder);
                UpdateDisplayedServers(sortedServersByLocation);
                break;

            case SpeedtestSortType.MinMs:
                // Untested or cleared servers hold 0 here, so they come first when ascending and
                // last when descending; the same holds for the other numeric columns.
                var sortedServersByMinMs = SortOrder == SortOrder.Ascending
                    ? Servers.OrderBy(s => s.MinMs).ToList()
                    : Servers.OrderByDescending(s => s.MinMs).ToList();

                UpdateDisplayedServers(sortedServersByMinMs);
                break;

            case SpeedtestSortType.AvgMs:
                var sortedServersByAvgMs = SortOrder == SortOrder.Ascending
                    ? Servers.OrderBy(s => s.AvgMs).ToList()
                    : Servers.OrderByDescending(s => s.AvgMs).ToList();

                UpdateDisplayedServers(sortedServersByAvgMs);
                break;

            case SpeedtestSortType.MaxMs:
                var sortedServersByMaxMs = SortOrder == SortOrder.Ascending
                    ? Servers.OrderBy(s => s.MaxMs).ToList()
                    : Servers.OrderByDescending(s => s.MaxMs).ToList();

                UpdateDisplayedServers(sortedServersByMaxMs);
                break;

            case SpeedtestSortType.Download:
                var sortedServersByDownload = SortOrder == SortOrder.Ascending
                    ? Servers.OrderBy(s => s.Mbps).ToList()
                    : Servers.OrderByDescending(s => s.Mbps).ToList();

                UpdateDisplayedServers(sortedServersByDownload);
                break;
        }
    }

    /// <summary>
    /// Any state other than Authorized stops testing and drops every model; this runs on the
    /// synchronization context that the view uses.
    /// </summary>
    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        if (message.CurrentState != AuthState.Authorized)
        {
            ProviderLocator.SynchronizationContextProvider.Post(() =>
            {
                StopQueue();
                Servers.Clear();
                DisplayedServers.Clear();
            });
        }
    }
    /// <summary>
    /// Identity used to match incoming servers with existing models. The Id is used when present;
    /// otherwise a lower-cased composite is built. For example, no Id, CountryCode "DE", NameEn
    /// "Frankfurt" and NameRu null give "de|frankfurt|". Servers without an Id that share all three
    /// fields get the same key.
    /// </summary>
    private static string GetServerKey(Server server)
    {
        var idKey = server.Id?.ToString() ?? string.Empty;
        if (!string.IsNullOrEmpty(idKey))
            return idKey;
        var countryKey = server.CountryCode ?? string.Empty;
        var nameEnKey = server.NameEn ?? string.Empty;
        var nameRuKey = server.NameRu ?? string.Empty;
        return $"{countryKey}|{nameEnKey}|{nameRuKey}".ToLowerInvariant();
    }

    /// <summary>
    /// Takes a snapshot with `ToList`; any exception while copying is logged and turned into null.
    /// </summary>
    private static List<CountryServer>? CopyServers(List<CountryServer>? servers)
    {
        try
        {
            return servers is null ? null : servers.ToList();
        }
        catch (Exception e)
        {
            ServiceLocator.Logger.LogInformation(
                "Speed test: the server list changed while it was copied; skipped. Message: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Merges instead of rebuilding so existing models keep their test results. Matching keys get
    /// the new source server, unseen keys get new models, and keys no longer present are removed.
    /// Models with no source server are neither matched nor removed.
    /// </summary>
    private void UpdateServers(List<CountryServer>? servers)
    {
        if (servers == null) return;

        var incomingPairs = servers
            .SelectMany(country => (country.Servers ?? []).Select(s => new { country, server = s }))
            .ToList();

        // When several incoming servers share a key, only the first one is kept.
        var incomingByKey = incomingPairs
            .GroupBy(x => GetServerKey(x.server))
            .ToDictionary(g => g.Key, g => g.First());

        var existingByKey = Servers
            .Where(spm => spm.SourceServer is not null)
            .ToDictionary(spm => GetServerKey(spm.SourceServer!), spm => spm);

        var toAddKeys = incomingByKey.Keys.Except(existingByKey.Keys).ToList();
        var toRemoveKeys = existingByKey.Keys.Except(incomingByKey.Keys).ToList();
        foreach (var key in existingByKey.Keys.Intersect(incomingByKey.Keys))
        {
            existingByKey[key].SourceServer = incomingByKey[key].server;
        }

        // New models start with the ping values from the server data and a download speed of 0.
        var toAdd = toAddKeys
            .Select(key => incomingByKey[key])
            .Select(item => new ServersPingModel
            {
                IconPath = item.country.IconPath,
                NameRu = item.server.NameRu ?? string.Empty,
                NameEn = item.server.NameEn ?? string.Empty,
                MinMs = item.server.MinPing,
                AvgMs = item.server.AvgPing,
                MaxMs = item.server.MaxPing,
                Mbps = 0,
                SourceServer = item.server
            })
            .ToList();

        foreach (var spm in toAdd)
        {
            Servers.Add(spm);
        }

        foreach (var key in toRemoveKeys)
        {
            if (existingByKey.TryGetValue(key, out var spmToRemove))
                Servers.Remove(spmToRemove);
        }

        // The visible list is patched on the synchronization context. New models are appended at
        // the end, so they appear outside the current sort order until the next sort.
        ProviderLocator.SynchronizationContextProvider.Run(() =>
        {
            foreach (var key in toRemoveKeys)
            {
                if (existingByKey.TryGetValue(key, out var old))
                    DisplayedServers.Remove(old);
            }
            foreach (var spm in toAdd)
            {
                DisplayedServers.Add(spm);
            }
        });
    }
    private void OnServersLoaded(object recipient, ServersLoadedMessage message)
    {
        // The copy is made before posting so the merge works on a snapshot taken when the message
        // arrived.
        var servers = CopyServers(message.Servers);
        ProviderLocator.SynchronizationContextProvider.Post(() =>
        {
            UpdateServers(servers);
        });
    }
    /// <summary>
    /// The button cycles through three states. Ready queues every displayed server and starts
    /// processing, Queued pauses, and Paused resumes the same queue.
    /// </summary>
    private void TestAllExecute()
    {
        switch (SpeedtestState)
        {
            case SpeedtestState.Ready:
                foreach (var item in DisplayedServers)
                {
                    EnqueueServer(item);
                }
                SpeedtestState = SpeedtestState.Queued;
#pragma warning disable CS4014
                // Not awaited; `ProcessQueueAsync` catches and logs its own failures.
                ProcessQueueAsync();
#pragma warning restore CS4014
                break;
            case SpeedtestState.Queued:
                PauseQueue();
                break;
            case SpeedtestState.Paused:
                SpeedtestState = SpeedtestState.Queued;
#pragma warning disable CS4014
                ProcessQueueAsync();
#pragma warning restore CS4014
                break;
        }
    }

    /// <summary>
    /// Needs a source server; a model without one is skipped with no state change. The download is
    /// measured only after a successful ping. Each check also waits on a five-second delay, so it
    /// lasts at least that long. On success the ping values are read back from the source server
    /// and the speed is rounded to one decimal, for example 23.46 becomes 23.5.
    /// </summary>
    private async Task TestServerAsync(ServersPingModel model, CancellationToken cancellationToken)
    {
        var server = model.SourceServer;
        if (server is null)
            return;
        model.IconState = PingIconState.Loading;
        model.IsChecking = true;
        try
        {
            var minCheckingTask = Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            var isSuccess = await Task.Run(() => ProviderLocator.PingProvider
                .TryPingServerAsync(server, cancellationToken), cancellationToken);
            var mbps = isSuccess
                ? await Task.Run(() => ProviderLocator.PingProvider
                    .GetDownloadSpeedMbpsAsync(server, cancellationToken), cancellationToken)
                : 0;
            await minCheckingTask;
            // Checked after the wait so that a cancel arriving during the download still leaves
            // the model's old results in place.
            cancellationToken.ThrowIfCancellationRequested();

            if (isSuccess)
            {
                model.MaxMs = server.MaxPing;
                model.MinMs = server.MinPing;
                model.AvgMs = server.AvgPing;
                model.Mbps = Math.Round(mbps, 1);
                model.IsCompleted = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            ServiceLocator.Logger.LogError("Error testing server " + model.Name + ". Message: " + e.Message);
        }
        finally
        {
            model.IsChecking = false;
            model.IconState = PingIconState.Default;
        }
    }
    private void OnNetworkIdChanged(object recipient, NetworkIdentifierChangedMessage message)
    {
        // Uses an ordinal comparison against the identifier captured when processing started; any
        // difference goes through the debouncer.
        if (!_initialWifiSsid.Equals(message.NewNetworkId, StringComparison.Ordinal))
            _debouncer.Debounce(ShowChangedNetworkDialog);
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        if (message.NewState == VpnState.Disconnected)
            return;

        // Pause running tests while the VPN connects.
        ProviderLocator.SynchronizationContextProvider.Post(() =>
        {
            // Does nothing when no queue is active or it is already paused, so repeated VPN
            // messages cause a single pause.
            if (!IsQueueActive || SpeedtestState == SpeedtestState.Paused)
                return;
            PauseQueue();
            ServiceLocator.Logger.LogInformation("VPN is connecting. Testing was paused.");
        });
    }

    private void ShowChangedNetworkDialog()
        => ProviderLocator.SynchronizationContextProvider.Post(() => _ = HandleNetworkChangedAsync());

    /// <summary>
    /// The flag keeps a second dialog from opening while one is shown. The queue is stopped before
    /// asking. On "yes" the results are cleared and `TestAllExecute` runs from the Ready state that
    /// `StopQueue` set, so every displayed server is queued again.
    /// </summary>
    private async Task HandleNetworkChangedAsync()
    {
        if (_isNetworkChangedDialogShown || !IsQueueActive)
            return;

        _isNetworkChangedDialogShown = true;
        StopQueue();
        ServiceLocator.Logger.LogInformation("Network changed. Testing was stopped.");

        try
        {
            var dialogParams = new CustomDialogParams
            {
                Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                Description = Application.Current.TryFindResource("NetworkIdChangedString")?.ToString() ??
                              "Your network was changed. Would you like to start again?",
                PrimaryButtonText = Application.Current.TryFindResource("YesString")?.ToString() ?? "Yes",
                SecondaryButtonText = Application.Current.TryFindResource("NoString")?.ToString() ?? "No"
            };
            var result = await DialogLocator.AttentionDialog.ShowAsync(dialogParams);
            if (result.OperationResult == OperationResult.Success)
            {
                ServiceLocator.Logger.LogInformation("Network changed. Testing starts again.");
                ClearResults();
                // If the earlier loop is still finishing its cancelled check, the new
                // `ProcessQueueAsync` call returns at once and that loop picks up the newly queued
                // items under a fresh token.
                TestAllExecute();
            }
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError("Network changed dialog failed. Message: " + ex.Message);
        }
        finally
        {
            _isNetworkChangedDialogShown = false;
        }
    }

    /// <summary>
    /// Nothing is stopped or cleared unless the user confirms.
    /// </summary>
    private async Task ClearAllExecuteAsync()
    {
        var dialogParams = new CustomDialogParams
        {
            Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
            Description = Application.Current.TryFindResource("AwareToClearSpeedtestResultsString")?.ToString() ?? "Are you sure you want to clear all speed test results?",
            PrimaryButtonText = Application.Current.TryFindResource("YesString")?.ToString() ?? "Yes",
            SecondaryButtonText = Application.Current.TryFindResource("NoString")?.ToString() ?? "No"
        };

        var result = await DialogLocator.AttentionDialog.ShowAsync(dialogParams);
        if (result.OperationResult == OperationResult.Success)
        {
            StopQueue();
            ClearResults();
        }
    }

    /// <summary>
    /// Queues one server and starts processing. If a loop is already running it returns at once and
    /// that loop reaches this item; while Paused the item simply waits until Continue.
    /// </summary>
    private void TestServerExecute(ServersPingModel? serversPingModel)
    {
        if (serversPingModel == null)
            return;
        EnqueueServer(serversPingModel);
        _ = ProcessQueueAsync();
    }

    private void EnqueueServer(ServersPingModel model)
    {
        // Skips models already queued or under test, so a server never appears twice in the queue.
        if (model.IsQueued || ReferenceEquals(model, _checkingServer))
            return;

        model.IsQueued = true;
    }

    /// <summary>
    /// The flag allows a single running loop. Items are taken in the current displayed order, so
    /// re-sorting mid-run changes which server is tested next.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        if (_isQueueProcessing)
            return;

        _isQueueProcessing = true;
        try
        {
            _initialWifiSsid = await Task
                .Run(() => ProviderLocator.NetworkProvider.GetCurrentNetworkIdentifier());
            while (SpeedtestState != SpeedtestState.Paused)
            {
                var queuedItem = DisplayedServers.FirstOrDefault(s => s.IsQueued);
                if (queuedItem == null)
                    break;

                // Creates a new token source when none exists or the last one was cancelled, so
                // each test after a pause or stop gets a live token.
                if (_cancellationTokenSource?.Token.IsCancellationRequested is not false)
                    _cancellationTokenSource = new CancellationTokenSource();

                _checkingServer = queuedItem;
                // The flag is cleared before testing; `_checkingServer` is what keeps
                // `EnqueueServer` from queuing this model again meanwhile.
                queuedItem.IsQueued = false;
                await TestServerAsync(queuedItem, _cancellationTokenSource.Token);
                _checkingServer = null;
            }

            // Only a full Queued run returns to Ready; a loop started by single tests from Ready
            // leaves the state unchanged.
            if (SpeedtestState == SpeedtestState.Queued)
                SpeedtestState = SpeedtestState.Ready;
        }
        catch (Exception e)
        {
            ServiceLocator.Logger.LogError("Speed test queue failed. Message: " + e.Message);
        }
        finally
        {
            _checkingServer = null;
            _isQueueProcessing = false;
        }
    }

    /// <summary>
    /// Re-flags the server under test so it is retested on resume, then cancels so its current
    /// check ends without writing results.
    /// </summary>
    private void PauseQueue()
    {
        SpeedtestState = SpeedtestState.Paused;
        if (_checkingServer is not null)
            _checkingServer.IsQueued = true;
        _cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Unflags every model and cancels the running check, so the loop finds nothing queued and
    /// exits.
    /// </summary>
    private void StopQueue()
    {
        foreach (var server in Servers)
        {
            server.IsQueued = false;
        }
        _cancellationTokenSource?.Cancel();
        SpeedtestState = SpeedtestState.Ready;
    }

    /// <summary>
    /// Resets measurements and indicators on all models but leaves queue flags as they are.
    /// </summary>
    private void ClearResults()
    {
        foreach (var server in Servers)
        {
            server.MinMs = 0;
            server.MaxMs = 0;
            server.AvgMs = 0;
            server.Mbps = 0;
            server.IsCompleted = false;
            server.IconState = PingIconState.Default;
        }
    }
}

/*
 * Schedules server-list refreshes for authorized users and offers search and sort helpers over the
 * loaded servers. Initialize registers for auth-state messages and loads the persisted
 * next-refresh time (Unix seconds). CheckAndUpdateServerList then triggers RefreshServers once
 * that time passes. In background mode it is further throttled by a second in-memory timer. Each
 * refresh runs fire-and-forget and immediately reschedules the next one. Auth changes restore or
 * reset both timers, and the persisted timestamp is written through a ChangeSettingsMessage.
 */
using System.Windows.Forms;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class ServersProvider
{
    public bool IsRefreshing { get; private set; }

    private DateTimeOffset _nextUpdateTime;
    private DateTimeOffset _nextBackgroundUpdateTime;
    private readonly IServersService _serverService = ServiceLocator.ServersService;

    /// <summary>
    /// Must run before CheckAndUpdateServerList; with no stored timestamp the default 0 gives the
    /// Unix epoch, so the first check after authorization finds a refresh due.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);

        var ts = SettingsProvider.Instance.GetSetting("NextUpdateServerListTimeStamp", 0L);
        _nextUpdateTime = DateTimeOffset.FromUnixTimeSeconds(ts);
    }

    public void CheckAndUpdateServerList()
    {
        if (ServiceLocator.AuthService.State != AuthState.Authorized)
            return;

        // In the foreground a due refresh runs at once; in background mode it also waits for
        // _nextBackgroundUpdateTime, which is pushed out after each background refresh.
        if (_nextUpdateTime <= DateTimeOffset.Now)
        {
            if (!ProviderLocator.UserActivityProvider.TreatAsBackground)
            {
                // The flag is set true before every refresh and cleared only after a successful
                // one, so it stays true if the refresh is cancelled or fails.
                SettingsProvider.Instance.SetSetting("ServerUpdatedInBackground", true);
                RefreshServers();
            }
            else if (_nextBackgroundUpdateTime <= DateTimeOffset.Now)
            {
                SettingsProvider.Instance.SetSetting("ServerUpdatedInBackground", true);
                RefreshServers();
                _nextBackgroundUpdateTime = DateTimeOffset.Now + PollingConfig.GetBackgroundServerListInterval();
            }
        }
    }

    public void RefreshServers(CancellationToken cancellationToken = default)
    {
        // A call made while a refresh is running returns without starting another or rescheduling.
        if (IsRefreshing) return;
        IsRefreshing = true;

        _ = Task.Run(async () =>
        {
            try
            {
                await _serverService.RefreshServersAsync(cancellationToken);
                SettingsProvider.Instance.SetSetting("ServerUpdatedInBackground", false);
                WeakReferenceMessenger.Default.Send(new ServersRefreshedMessage());
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                IsRefreshing = false;
            }
        });

        // Runs as soon as the task is queued, not after it completes, so the next refresh time
        // moves forward whether or not this refresh succeeds.
        SetNextUpdateTime(DateTimeOffset.Now + PollingConfig.GetActiveServerListInterval());
    }

    /// <summary>
    /// Flattens the servers of all countries that pass IsServerMatch into one list, skipping
    /// countries whose Servers is null; the country entries themselves are not included.
    /// </summary>
    public List<BaseServer> FilterCountryServers(List<CountryServer> countryServers, string searchText)
    {
        var filteredBaseServers = new List<BaseServer>();
        foreach (var serverCountry in countryServers)
        {
            if (serverCountry.Servers != null)
            {
                filteredBaseServers.AddRange(serverCountry.Servers.Where(server => IsServerMatch(searchText, server)));
            }
        }

        return filteredBaseServers;
    }

    public List<BaseServer> SortCountryServers(List<BaseServer> baseServers, SortOrder sortOrder,
        ServersListSortType sortType)
    {
        // Random sort ranks by descending random priority; a CountryServer uses the sum of its
        // servers' priorities and any other type counts as 0.
        if (sortType == ServersListSortType.Random)
        {
            return baseServers
                .OrderByDescending(bs => bs is CountryServer cs ? cs.Servers?.Sum(s => s.GetRandomPriority()) ?? 0 :
                    bs is Server s ? s.GetRandomPriority() : 0)
                .ToList();
        }

        switch (sortOrder)
        {
            case SortOrder.Ascending:
                return baseServers
                    .OrderBy(bs => bs is CountryServer cs ? cs.CountryName : bs is Server s ? s.Name : string.Empty)
                    .ToList();
            case SortOrder.Descending:
                return baseServers
                    .OrderByDescending(bs => bs is CountryServer cs ? cs.CountryName : bs is Server s ? s.Name : string.Empty)
                    .ToList();
            // Any other sort order returns the input list itself, not a copy.
            default:
                return baseServers;
        }
    }

    /// <summary>
    /// The method does not trim its input, so text like " #12" skips the id branch and is matched
    /// as a name substring instead.
    /// </summary>
    public bool IsServerMatch(string trimmedSearchText, Server server)
    {
        if (string.IsNullOrWhiteSpace(trimmedSearchText))
            return true;

        // A leading '#' means an exact id lookup with no fallback to names: "#42" matches only Id
        // 42, and "#abc" matches nothing.
        if (trimmedSearchText[0] == '#')
        {
            return int.TryParse(trimmedSearchText.AsSpan(1), out var id) && server.Id == id;
        }

        if (!string.IsNullOrEmpty(server.NameEn) &&
            server.NameEn.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;
        if (!string.IsNullOrEmpty(server.NameRu) &&
            server.NameRu.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;

        if (!string.IsNullOrEmpty(server.CountryServer?.CountryNameEn) &&
            server.CountryServer.CountryNameEn.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;
        if (!string.IsNullOrEmpty(server.CountryServer?.CountryNameRu) &&
            server.CountryServer.CountryNameRu.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;

        if (trimmedSearchText.Contains('.'))
            return server.PublicIps?.Any(t => t.Contains(trimmedSearchText, StringComparison.Ordinal)) == true;

        return false;
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        switch (message.CurrentState)
        {
            case AuthState.Authorized:
                var ts = SettingsProvider.Instance.GetSetting("NextUpdateServerListTimeStamp", 0L);
                // A stored 0 means no schedule exists yet, so one active interval from now is set
                // and persisted; otherwise the stored time is restored.
                if (ts == 0L)
                    SetNextUpdateTime(DateTimeOffset.Now + PollingConfig.GetActiveServerListInterval());
                else
                    _nextUpdateTime = DateTimeOffset.FromUnixTimeSeconds(ts);

                _nextBackgroundUpdateTime = DateTimeOffset.Now + PollingConfig.GetBackgroundServerListInterval();
                break;
            // Persists 0 so the next authorization starts a fresh schedule; MinValue timers would
            // be due at once, but checks do nothing until authorized again.
            case AuthState.Unauthorized:
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextUpdateServerListTimeStamp", 0L));
                _nextUpdateTime = DateTimeOffset.MinValue;
                _nextBackgroundUpdateTime = DateTimeOffset.MinValue;
                break;
        }
    }

    private void SetNextUpdateTime(DateTimeOffset nextUpdateTime)
    {
        _nextUpdateTime = nextUpdateTime;
        // Unix seconds drop sub-second precision; the value is persisted through the messenger
        // instead of being written to SettingsProvider directly.
        var ts = _nextUpdateTime.ToUnixTimeSeconds();
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextUpdateServerListTimeStamp", ts));
    }
}

/*
 * Schedules server-list refreshes for an authorized user, and filters and sorts the resulting
 * servers for display. Initialize subscribes to auth-state messages and loads the stored
 * next-update timestamp. CheckAndUpdateServerList, called repeatedly, compares that time, and in
 * background mode a second time, with the clock before calling RefreshServers. RefreshServers runs
 * the service call on a thread-pool task. An interlocked flag stops a second refresh from starting
 * while one runs. On success it asks, by message, for the next due time to be stored and announces
 * completion. Auth changes restore or reset both schedule times.
 */
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using SortOrder = System.Windows.Forms.SortOrder;

namespace beltetro.ellaLin.Core.Providers;

public class ServersProvider
{
    private readonly IServersService _serverService = ServiceLocator.ServersService;

    private DateTimeOffset _nextUpdateTime;
    private DateTimeOffset _nextBackgroundUpdateTime;
    /// <summary>
    /// 0 when idle and 1 while a refresh task runs; it is an int so that Interlocked can swap it
    /// atomically.
    /// </summary>
    private int _isRefreshing;

    public bool IsRefreshing => _isRefreshing == 1;

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        var nextUpdateTimeTimeLambda = SettingsProvider.Instance.GetSetting<long>("NextUpdateServerListTimeStamp", 0L);
        // A stored 0 gives the Unix epoch, which is already past, so the first check after
        // authorization finds a refresh due.
        _nextUpdateTime = DateTimeOffset.FromUnixTimeSeconds(nextUpdateTimeTimeLambda);
    }

    public void CheckAndUpdateServerList()
    {
        if (ServiceLocator.AuthService.State != AuthState.Authorized)
            return;

        if (_nextUpdateTime <= DateTimeOffset.Now)
        {
            // In the foreground a refresh runs whenever it is due. In the background it must also
            // wait for _nextBackgroundUpdateTime, which moves one background interval ahead after
            // each such attempt. The flag written here is cleared only when a refresh succeeds.
            if (!ProviderLocator.UserActivityProvider.TreatAsBackground)
            {
                SettingsProvider.Instance.SetSetting("ServerUpdatedInBackground", true, false);
                RefreshServers();
            }
            else if (_nextBackgroundUpdateTime <= DateTimeOffset.Now)
            {
                SettingsProvider.Instance.SetSetting("ServerUpdatedInBackground", true, false);
                RefreshServers();
                // This runs even when RefreshServers returned early because another refresh was
                // already running.
                _nextBackgroundUpdateTime = DateTimeOffset.Now + PollingConfig.GetBackgroundServerListInterval();
            }
        }
    }

    public void RefreshServers(CancellationToken cancellationToken = default)
    {
        // Atomically changes 0 to 1. A concurrent caller sees 1 and returns without starting a
        // second task.
        if (Interlocked.CompareExchange(ref _isRefreshing, 1, 0) != 0)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await _serverService.RefreshServersAsync(cancellationToken);
                // The due time moves only after a successful refresh, so after a cancellation or
                // exception the old time stays and the next check tries again.
                SetNextUpdateTime(DateTimeOffset.Now + PollingConfig.GetActiveServerListInterval());
                SettingsProvider.Instance.SetSetting("ServerUpdatedInBackground", false, false);
                WeakReferenceMessenger.Default.Send(new ServersRefreshedMessage());
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on success, cancellation or any other exception, so the flag is always
                // released.
                Interlocked.Exchange(ref _isRefreshing, 0);
            }
        });
    }

    /// <summary>
    /// Flattens the matching AvailableServers of each country into one list and skips countries
    /// whose Servers is null. An empty or whitespace search keeps every available server.
    /// </summary>
    public List<BaseServer> FilterCountryServers(List<CountryServer> countryServers, string searchText)
    {
        var serversList = new List<BaseServer>();

        foreach (var countryServer in countryServers)
        {
            if (countryServer.Servers != null)
                serversList.AddRange(countryServer.AvailableServers.Where(server => IsServerMatch(searchText, server)));
        }

        return serversList;
    }

    public List<BaseServer> SortCountryServers(List<BaseServer> baseServers, SortOrder sortOrder, ServersListSortType sortType)
    {
        // Random sorting ignores sortOrder. A country ranks by the sum of its available servers'
        // random priorities, a server by its own priority and anything else by 0, highest first.
        if (sortType == ServersListSortType.Random)
        {
            return baseServers.OrderByDescending(bs => bs switch
                    {
                        CountryServer cs => cs.AvailableServers.Sum(s => s.GetRandomPriority()),
                        Server sv => sv.GetRandomPriority(),
                        _ => 0
                    })
                    .ToList();
        }

        // Sorts by country name or server name. Any other order, such as None, returns the same
        // list instance unsorted.
        return sortOrder switch
        {
            SortOrder.Ascending => baseServers.OrderBy(bs => bs switch
            {
                CountryServer cs => cs.CountryName,
                Server sv => sv.Name,
                _ => string.Empty
            }).ToList(),

            SortOrder.Descending => baseServers.OrderByDescending(bs => bs switch
            {
                CountryServer cs => cs.CountryName,
                Server sv => sv.Name,
                _ => string.Empty
            }).ToList(),

            _ => baseServers
        };
    }

    public bool IsServerMatch(string trimmedSearchText, Server server)
    {
        if (string.IsNullOrWhiteSpace(trimmedSearchText))
            return true;

        // "#12" matches only the server whose Id is 12. "#" or "#abc" fails to parse and matches
        // nothing.
        if (trimmedSearchText[0] == '#')
        {
            return int.TryParse(trimmedSearchText.AsSpan(1), out var triggeredId) && server.Id == triggeredId;
        }

        // Names match as case-insensitive substrings under the invariant culture, in either
        // language.
        if (!string.IsNullOrEmpty(server.NameEn) && server.NameEn.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;

        if (!string.IsNullOrEmpty(server.NameRu) && server.NameRu.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;

        if (!string.IsNullOrEmpty(server.CountryServer?.CountryNameEn) && server.CountryServer.CountryNameEn.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;

        if (!string.IsNullOrEmpty(server.CountryServer?.CountryNameRu) && server.CountryServer.CountryNameRu.Contains(trimmedSearchText, StringComparison.InvariantCultureIgnoreCase))
            return true;

        if (trimmedSearchText.Contains('.') && server.PublicIps is { } publicIps && publicIps.Any(t => t.Contains(trimmedSearchText, StringComparison.Ordinal)))
            return true;

        return false;
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        switch (message.CurrentState)
        {
            case AuthState.Authorized:
                var nextUpdateTimeTimeLambda = SettingsProvider.Instance.GetSetting<long>("NextUpdateServerListTimeStamp", 0L);

                // 0 means no stored schedule, as after sign-out. In that case a new time, one
                // active interval ahead, is set and stored; otherwise the stored time is restored.
                if (nextUpdateTimeTimeLambda == 0)
                    SetNextUpdateTime(DateTimeOffset.Now + PollingConfig.GetActiveServerListInterval());
                else
                    _nextUpdateTime = DateTimeOffset.FromUnixTimeSeconds(nextUpdateTimeTimeLambda);

                _nextBackgroundUpdateTime = DateTimeOffset.Now + PollingConfig.GetBackgroundServerListInterval();
                break;
            case AuthState.NotAuthorized:
                // Requests clearing of the stored timestamp and empties both in-memory times. A
                // later authorization then builds a fresh schedule.
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextUpdateServerListTimeStamp", 0L));
                _nextUpdateTime = DateTimeOffset.MinValue;
                _nextBackgroundUpdateTime = DateTimeOffset.MinValue;
                break;
        }
    }

    /// <summary>
    /// Stores the time in memory and sends it as whole Unix seconds for storage, dropping any
    /// fraction; Initialize and OnAuthStateChanged read it back.
    /// </summary>
    private void SetNextUpdateTime(DateTimeOffset nextUpdateTime)
    {
        _nextUpdateTime = nextUpdateTime;
        var nextUpdateTimeTimeLambda = _nextUpdateTime.ToUnixTimeSeconds();
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextUpdateServerListTimeStamp", nextUpdateTimeTimeLambda));
    }
}

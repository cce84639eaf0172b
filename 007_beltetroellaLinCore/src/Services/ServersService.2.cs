/*
 * Keeps the VPN server list for the active access code. It loads the list from a per-code local
 * cache or from the API, filters it by the chosen protocol, tracks the manual, auto-connect and
 * optimal selections, and refreshes per-server states. Loading goes through LoadServersAsync,
 * which retries the request, merges server states and favorites, persists the result, and records
 * any failure as raw error lines that DispatchLastLoadError later turns into one error status.
 * InitializeServersAsync and both RefreshServersAsync overloads share one semaphore, so only one
 * list load runs at a time and overlapping calls are skipped. Results are broadcast through
 * WeakReferenceMessenger, and settings are read from SettingsProvider but written by sending
 * ChangeSettingsMessage.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Abstracts;
using beltetro.ellaLin.Core.Data.Entities;
using beltetro.ellaLin.Core.Data.Repositories;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Messages.Server;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Core.Services;

/// <summary>
/// State lives in two public lists that are mutated in place, plus the selection fields; every
/// loader ends by publishing ServersLoadedMessage, which this class also receives itself in
/// OnServersLoaded.
/// </summary>
public class ServersService : IServersService
{
    private readonly IHttpRequestBuilderFactory _requestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;
    private readonly IAuthService _authService = ServiceLocator.AuthService;

    /// <summary>
    /// Earliest time SelectServer accepts another selection. It starts at MinValue so the first
    /// call always passes, and each accepted call moves it ConnectDelay seconds ahead.
    /// </summary>
    private DateTimeOffset _nextConnectionTimespan = DateTimeOffset.MinValue;
    /// <summary>
    /// State written onto a server when the status lookup in LoadServersAsync has no entry for its
    /// id.
    /// </summary>
    private const string ServerStateOk = "ok";
    /// <summary>
    /// Seconds added to _nextConnectionTimespan; with a value of 1, a second SelectServer call made
    /// 0.4 seconds after an accepted one is dropped.
    /// </summary>
    private const double ConnectDelay = 1;
    public bool IsReady { get; private set; } = false;
    public bool IsOptimal { get; private set; } = false;

    /// <summary>
    /// Every country group from the last successful load. It is replaced in place with Clear and
    /// AddRange, so code holding this list reference sees each new load.
    /// </summary>
    public List<CountryServer> ServersSource { get; } = new();
    /// <summary>
    /// Subset of ServersSource that UpdateSupportedServers keeps for the current protocol; it is
    /// rebuilt in place whenever the source or the protocol settings change.
    /// </summary>
    public List<CountryServer> SupportedServers { get; } = new();

    /// <summary>
    /// Guards the list loads in InitializeServersAsync and both RefreshServersAsync overloads. They
    /// take it with a zero timeout, so a second caller returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _loadingSemaphore = new(1, 1);
    /// <summary>
    /// Separate gate for RefreshServerStatusesAsync, so a status poll can run while a list load
    /// holds _loadingSemaphore, but two polls cannot overlap.
    /// </summary>
    private readonly SemaphoreSlim _statusesSemaphore = new(1, 1);
    private readonly beltetro.ellaLin.Core.Providers.Debouncer _updateSupportedServersDebouncer = new(1000);

    /// <summary>
    /// Returned as is by GetCurrentOptimalServer; ClearServers resets it to null.
    /// </summary>
    private Models.Server.Server _currentOptimalServer;
    private bool _initialized = false;
    /// <summary>
    /// Expected and loaded counts compared by InitializeServersAsync to decide IsFullyLoaded. An
    /// expected count of zero means no total is known, so any non-empty list counts as complete;
    /// LoadServersByPagesAsync sets it to -1 until a page reports its total.
    /// </summary>
    private int _expectedServersCount = 0;
    private int _loadedServersCount = 0;

    // Last-load-error tracking. We store raw facts (HTTP code, exception
    // message, response body) and turn them into the UI-facing status
    // only in DispatchLastLoadError, at the final publish point.
    private string _lastLoadErrorFirstLine;
    /// <summary>
    /// Second line shown under the error, built from the response body; the TLS, timeout, socket
    /// and generic registrations leave it unchanged.
    /// </summary>
    private string _lastLoadErrorSecondLine;
    private string _lastLoadErrorEndpoint;        // endpoint template for GetFriendlyName

    private bool _isFullyLoaded = false;
    /// <summary>
    /// The setter raises the change to listeners and the settings store only when the value
    /// actually differs, so assigning the same value again sends nothing.
    /// </summary>
    public bool IsFullyLoaded
    {
        get => _isFullyLoaded;
        private set
        {
            if (_isFullyLoaded != value)
            {
                _isFullyLoaded = value;
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("IsServerListFullyLoaded", value));
            }
        }
    }

    /// <summary>
    /// The selected server object. OnServersLoaded swaps it for the matching instance after each
    /// load, so it does not go stale when the lists are replaced.
    /// </summary>
    public Models.Server.Server CurrentServer { get; private set; }
    /// <summary>
    /// Local time of the last list update, persisted as ticks under LastUpdatedServerListTimestamp
    /// and restored in the constructor.
    /// </summary>
    public DateTime LastUpdatedServerListDateTime { get; private set; }

    /// <summary>
    /// Wires the service to auth, settings, status, network and its own load messages, then
    /// restores the optimal flag and the last update time from settings.
    /// </summary>
    public ServersService()
    {
        // Подписывается на отправку - AuthService
        _authService.ActiveCodeChanged += (s, e) =>
        {
            // The load runs on the thread pool so the event raiser is not blocked. Until one
            // initialization completes without throwing, each event runs InitializeServersAsync;
            // after that, events run RefreshServersAsync.
            _ = Task.Run(async () =>
            {
                try
                {
                    IsReady = false;
                    if (!_initialized)
                    {
                        // Fast start: try to load from DB immediately (async)
                        await InitializeServersAsync(SettingsProvider.Instance.GetSetting<string>("ApiDomain"));
                        _initialized = true;
                    }
                    else
                    {
                        await RefreshServersAsync();
                    }
                    IsReady = true;
                }
                catch (Exception)
                {
                    IsReady = false;
                }
                finally
                {
                    // Sent in every outcome, so listeners waiting for readiness always get an
                    // answer; IsReady is true only when the load task returned without throwing.
                    WeakReferenceMessenger.Default.Send(new ServersReadyChangedMessage(IsReady));
                }
            });

            IsReady = false;
        };

        // Подписывается на отправку - Settings
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);

        // Подписывается на отправку - Status
        WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);

        // Подписывается на отправку - NetworkAvailability
        WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkChanged);

        // Подписывается на отправку - AuthState
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);

        // Subscribes to its own ServersLoadedMessage to ensure CurrentServer is up-to-date after any loading
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);

        // Restores the persisted optimal-selection flag; SelectServer keeps it in sync by sending
        // IsSelectedServerOptimal.
        IsOptimal = SettingsProvider.Instance.GetSetting<bool>("IsSelectedServerOptimal");
        var lastUpdatedTicks = SettingsProvider.Instance.GetSetting<long>("LastUpdatedServerListTimestamp");
        // Zero ticks means no update was ever stored. LastUpdatedServerListDateTime then stays at
        // default, which InitializeServersAsync treats as never updated.
        if (lastUpdatedTicks > 0)
        {
            LastUpdatedServerListDateTime = new DateTime(lastUpdatedTicks);
        }
    }

    /// <summary>
    /// Fills the list at startup, preferring the per-code cache and falling back to the API only
    /// when the cache is empty. Once it holds the semaphore, it ends by refreshing the optimal
    /// server and sending ServersLoadedMessage, whether the load succeeded or not.
    /// </summary>
    public async Task InitializeServersAsync(string apiDomain)
    {
        ServiceLocator.Logger.LogInformation($"Start initializing servers. Code: {MaskCode(_authService.GetSelectedCode())}");
        // WaitAsync(0) returns false immediately when another load holds the semaphore; this call
        // then returns without publishing anything.
        if (!await _loadingSemaphore.WaitAsync(0))
        {
            ServiceLocator.Logger.LogInformation("InitializeServersAsync: Already loading servers, skipping...");
            return;
        }

        bool isUpdated = false;
        bool fromApi = false;
        try
        {
            List<CountryServer> serversToUse = null;
            List<CountryServer> cachedServers;
            try
            {
                // A non-empty cache is used as is, and the API is not contacted on this path.
                cachedServers = await LoadCachedServersAsync();
                if (cachedServers.Any())
                {
                    serversToUse = cachedServers;
                    var cachedSelectedCode = _authService.GetSelectedCode() ?? string.Empty;
                    if (!string.IsNullOrEmpty(cachedSelectedCode))
                    {
                        // Xray configs for cached servers that lack one are built in the
                        // background and not awaited, so the cached list is published without
                        // waiting. Failures there are only logged.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await ProviderLocator.XrayProvider.UpdateConfigAsync(
                                    cachedSelectedCode,
                                    ProviderLocator.XrayProvider.GetServersWithoutConfigs(cachedServers.SelectMany(cs => cs.Servers).ToList()),
                                    false);
                            }
                            catch (Exception ex)
                            {
                                ServiceLocator.Logger.LogError($"Failed updating xray config: {ex.Message}");
                            }
                        });
                    }
                }
                else
                {
                    fromApi = true;
                    // Reset so that only the count from this API load feeds the IsFullyLoaded
                    // check below.
                    _loadedServersCount = 0;
                    var apiServers = await LoadServersAsync(ServiceLocator.AuthService.State);
                    serversToUse = apiServers;
                    // Nothing usable came back: publish the error captured by the loader, if any.
                    if (apiServers == null || !apiServers.Any())
                    {
                        DispatchLastLoadError();
                    }
                }

                if (serversToUse != null && serversToUse.Any())
                {
                    ServersSource.Clear();
                    ServersSource.AddRange(serversToUse);

                    UpdateSupportedServers();

                    // Example: with _expectedServersCount at 0, any non-empty list is fully
                    // loaded; with 20 expected and 18 loaded it is not. On the cache path
                    // _loadedServersCount is not reset and keeps its previous value.
                    IsFullyLoaded = ServersSource.Count > 0
                        && (_expectedServersCount == 0 || _loadedServersCount == _expectedServersCount);

                    // isUpdated is true only for a complete list that came from the API; cached
                    // data never raises the updated flag.
                    isUpdated = IsFullyLoaded && fromApi;
                    if (fromApi)
                    {
                        LastUpdatedServerListDateTime = DateTime.Now;
                        WeakReferenceMessenger.Default.Send(
                            new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));
                    }
                    else if (LastUpdatedServerListDateTime == default)
                    {
                        // A cached load sets the timestamp only when none was ever stored, so a
                        // value restored from settings is kept.
                        LastUpdatedServerListDateTime = DateTime.Now;
                        WeakReferenceMessenger.Default.Send(
                            new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));
                    }
                }
            }
            catch
            {
                // LoadServersAsync does not throw anymore; this catch only
                // handles local issues (cached load failure, etc.). Clear the
                // list, remove stale routes/bypass entries and leave any error
                // info captured by the loader untouched.
                ProviderLocator.SynchronizationContextProvider.Run(() => ServersSource.Clear());
                ProviderLocator.VpnBypassProvider.Clear();
                DispatchLastLoadError();
            }
        }
        finally
        {
            // Runs even when loading failed, so subscribers receive a ServersLoadedMessage
            // carrying the live ServersSource and SupportedServers lists after every
            // initialization that acquired the semaphore.
            RefreshOptimalServer();

            WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers, isUpdated));

            // Released only after the message is sent, so a second load cannot interleave with
            // subscribers reacting to this one.
            _loadingSemaphore.Release();
        }
    }

    /// <summary>
    /// Reloads from the API unless the code is Denied, Expired or NotFound or the kill switch is
    /// on. Those checks run before the semaphore is taken, so the early returns need no release. A
    /// failed load keeps the current list and dispatches the captured error.
    /// </summary>
    public async Task RefreshServersAsync()
    {
        var authState = ServiceLocator.AuthService.State;
        if (authState is beltetro.ellaLin.Models.Enums.AuthState.Denied or beltetro.ellaLin.Models.Enums.AuthState.Expired or beltetro.ellaLin.Models.Enums.AuthState.NotFound) return;
        if (beltetro.ellaLin.Core.Providers.ProviderLocator.KillSwitchProvider.IsActive) return;
        if (!await _loadingSemaphore.WaitAsync(0))
        {
            ServiceLocator.Logger.LogInformation("RefreshServersAsync: Already loading servers, skipping...");
            return;
        }

        ServiceLocator.Logger.LogInformation($"Start refreshing servers. Code: {MaskCode(_authService.GetSelectedCode())}");

        try
        {
            // Both counters are reset before the load so that values from an earlier load do not
            // carry into this one.
            _loadedServersCount = 0;
            _expectedServersCount = 0;
            var countryServers = await LoadServersAsync(ServiceLocator.AuthService.State);
            // ToList on a null result stays null, and the ?.Any() == true test below treats null
            // and empty the same way.
            var countryServerCollection = countryServers?.ToList();

            bool isUpdated = false;
            ServiceLocator.Logger.LogInformation($"Loaded {countryServerCollection?.Count ?? 0} servers.");
            if (countryServerCollection?.Any() == true)
            {
                IsFullyLoaded = true;
                // IsUpdated тоже должен срабатывать при каждом обновлении списка,
                // а не только при смене IsFullyLoaded (false->true). Иначе хинт
                // "Server list has been updated" не показывается, когда при
                // обновлении собирается меньшее число серверов, чем в текущем
                // кеше, и IsFullyLoaded остается true.
                isUpdated = IsFullyLoaded || countryServerCollection.Count > ServersSource.Count;
                ServiceLocator.Logger.LogInformation($"Fully Loaded: {_expectedServersCount}");

                LastUpdatedServerListDateTime = DateTime.Now;
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));

                ServiceLocator.Logger.LogInformation("Updating ServersSource.");
                // Sync favorites before swapping the source
                SyncFavoriteServers(countryServerCollection);
                // SyncFavoriteServers reads the favorite flags from the old ServersSource; if it
                // ran after Clear, no favorites would carry over.
                ServersSource.Clear();
                ServersSource.AddRange(countryServerCollection);

                // The supported set and the optimal server are derived from ServersSource, so they
                // are rebuilt only after it holds the new list.
                UpdateSupportedServers();
                RefreshOptimalServer();
            }
            else
            {
                // A null or empty result leaves the previous list in place, and only the error
                // captured by LoadServersAsync is shown.
                DispatchLastLoadError();
            }

            // The auth state is read again after the load. If it is now Denied, Expired or
            // NotFound, ClearServers wipes memory and cache and sends its own empty
            // ServersLoadedMessage.
            await ClearServers(ServiceLocator.AuthService.State);

            authState = ServiceLocator.AuthService.State;
            if (authState is beltetro.ellaLin.Models.Enums.AuthState.ActiveCode or beltetro.ellaLin.Models.Enums.AuthState.ActiveUsername)
            {
                // Carries countryServerCollection, which is null when the load returned nothing,
                // together with the live SupportedServers list.
                WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, countryServerCollection, SupportedServers, isUpdated));
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and any captured error is dispatched; the semaphore is still
            // released in finally.
            ServiceLocator.Logger.LogInformation($"Error: {ex.Message}");
            DispatchLastLoadError();
        }
        finally
        {
            _loadingSemaphore.Release();
        }
    }

    /// <summary>
    /// Cancellable variant of the refresh. Cancellation and errors are only logged, and no load
    /// error is dispatched. Unlike the parameterless overload, it sends ServersLoadedMessage from
    /// finally after every run that took the semaphore, always with the live lists.
    /// </summary>
    public async Task RefreshServersAsync(CancellationToken cancellationToken)
    {
        var authServiceState = ServiceLocator.AuthService.State;
        if (authServiceState is beltetro.ellaLin.Models.Enums.AuthState.Denied or beltetro.ellaLin.Models.Enums.AuthState.Expired or beltetro.ellaLin.Models.Enums.AuthState.NotFound) return;
        if (beltetro.ellaLin.Core.Providers.ProviderLocator.KillSwitchProvider.IsActive) return;

        if (!await _loadingSemaphore.WaitAsync(0))
        {
            ServiceLocator.Logger.LogInformation("RefreshServersAsync(CancellationToken): Already loading servers, skipping...");
            return;
        }

        bool isUpdated = false;
        ServiceLocator.Logger.LogInformation("Start refreshing servers");

        try
        {
            _loadedServersCount = 0;
            _expectedServersCount = 0;
            var countryServers = await LoadServersAsync(authServiceState, cancellationToken);
            var countryServerCollection = countryServers?.ToList();

            // LoadServersAsync turns its own exceptions, cancellation included, into a null
            // result, so the token is checked again here. A cancelled refresh therefore leaves
            // ServersSource untouched even if the load itself succeeded.
            cancellationToken.ThrowIfCancellationRequested();

            ServiceLocator.Logger.LogInformation($"Loaded {countryServerCollection?.Count ?? 0} servers.");
            if (countryServerCollection?.Any() == true)
            {
                IsFullyLoaded = true;
                // IsUpdated тоже должен срабатывать при каждом обновлении списка,
                // а не только при смене IsFullyLoaded (false->true). Иначе хинт
                // "Server list has been updated" не показывается, когда при
                // обновлении собирается меньшее число серверов, чем в текущем
                // кеше, и IsFullyLoaded остается true.
                isUpdated = IsFullyLoaded || countryServerCollection.Count > ServersSource.Count;
                ServiceLocator.Logger.LogInformation($"Fully Loaded: {_expectedServersCount}");

                LastUpdatedServerListDateTime = DateTime.Now;
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));

                ServiceLocator.Logger.LogInformation("Updating ServersSource.");
                // Sync favorites before swapping the source
                SyncFavoriteServers(countryServerCollection);
                ServersSource.Clear();
                ServersSource.AddRange(countryServerCollection);

                UpdateSupportedServers();
                RefreshOptimalServer();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled runs end here, and the finally block still publishes the current,
            // unchanged lists.
            ServiceLocator.Logger.LogInformation("Canceled refreshing servers");
            // Silently ignore - no notification needed for cancelled operations
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogInformation($"Error during refreshing servers: {ex.Message}");
        }
        finally
        {
            WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers, isUpdated));

            _loadingSemaphore.Release();
        }
    }

    /// <summary>
    /// Polls the plain-text status endpoint with the background retry policy and writes the
    /// returned states into the existing server objects in place. It does nothing when there is no
    /// list, the code is blocked, the kill switch is on or another poll is running.
    /// ServersRefreshedMessage is sent only when at least one state changed.
    /// </summary>
    public async Task RefreshServerStatusesAsync(CancellationToken cancellationToken = default)
    {
        var authState = ServiceLocator.AuthService.State;
        if (authState is beltetro.ellaLin.Models.Enums.AuthState.Denied or beltetro.ellaLin.Models.Enums.AuthState.Expired or beltetro.ellaLin.Models.Enums.AuthState.NotFound) return;
        if (beltetro.ellaLin.Core.Providers.ProviderLocator.KillSwitchProvider.IsActive) return;

        if (ServersSource.Count == 0) return;

        // Returns false when a poll is already running. A cancelled token makes WaitAsync throw
        // here, before the try block, so no release happens for a semaphore that was never taken.
        if (!await _statusesSemaphore.WaitAsync(0, cancellationToken)) return;

        try
        {
            var policy = RetryTimeoutProvider.Background;
            var timeoutProvider = beltetro.ellaLin.Core.Providers.ProviderLocator.RetryTimeoutProvider;
            HttpResponseMessage statusesResp = null;
            int attempt = 0;

            while (attempt < policy.MaxAttempts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var statusesRequestBuilder = _requestBuilderFactory.Create();
                    // The timeout for each attempt comes from the retry provider for this policy
                    // and attempt index.
                    TimeSpan attemptTimeout = timeoutProvider.GetTimeout(policy, attempt);
                    statusesResp = await statusesRequestBuilder.Create()
                        .SetTimeout(attemptTimeout)
                        .Get("/api/server_status.php")
                        .SendAsync();

                    cancellationToken.ThrowIfCancellationRequested();

                    // Only a success status ends the loop early; a failing status or an exception
                    // falls through to the retry delay.
                    if (statusesResp.IsSuccessStatusCode) break;
                    ServiceLocator.Logger.LogInformation($"RefreshServerStatusesAsync: attempt {attempt + 1}/{policy.MaxAttempts} failed with status {(int)statusesResp.StatusCode}");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown past the generic handler so it reaches the outer
                    // catch and ends the poll without logging an error.
                    throw;
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError($"RefreshServerStatusesAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
                }

                // No delay follows the last attempt. When every attempt fails, the method returns
                // without touching any state; with three attempts, delays follow attempts 0 and 1,
                // and a failure on attempt 2 returns.
                if (attempt < policy.MaxAttempts - 1)
                {
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt), cancellationToken);
                }
                else
                {
                    ServiceLocator.Logger.LogInformation("RefreshServerStatusesAsync: all retry attempts exhausted");
                    return;
                }
                attempt++;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Server returns newline-separated 'id;state' pairs (plain text, no JSON envelope).
            var body = await ResponseParser.DeserializeToStringAsync(statusesResp);
            // ParseServerStatuses returns null for a blank body, which the check below handles
            // like an empty map.
            var statuses = ParseServerStatuses(body);

            if (statuses == null || statuses.Count == 0) return;

            int updated = 0;
            foreach (var countryServer in ServersSource)
            {
                if (countryServer.Servers == null) continue;
                foreach (var server in countryServer.Servers)
                {
                    // Servers without an id, or missing from the response, keep their current
                    // state.
                    if (!server.Id.HasValue) continue;
                    if (!statuses.TryGetValue(server.Id.Value, out var state)) continue;
                    // Only real changes are counted, so an unchanged poll sends no refresh
                    // message. Example: ids 12 and 13 both stored as "ok" and a response of
                    // "12;down" change only server 12, giving updated = 1.
                    if (server.State != state)
                    {
                        server.State = state;
                        updated++;
                    }
                }
            }
            ServiceLocator.Logger.LogInformation($"RefreshServerStatusesAsync: updated {updated} server states.");

            if (updated > 0)
            {
                WeakReferenceMessenger.Default.Send(new ServersRefreshedMessage());
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including during the retry delay, ends the poll silently; finally
            // still releases the semaphore.
            return;
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError($"RefreshServerStatusesAsync failed: {ex.Message}");
        }
        finally
        {
            _statusesSemaphore.Release();
        }
    }

    /// <summary>
    /// Parses id;state lines into a dictionary. Null means blank input, while an empty dictionary
    /// means no line parsed. Lines with fewer than two non-empty fields or a non-numeric id are
    /// skipped, and a repeated id keeps its last state. Example: "12;down\r\n13;ok\nx;ok" gives
    /// {12: "down", 13: "ok"}, with the carriage return removed by Trim.
    /// </summary>
    private static Dictionary<int, string> ParseServerStatuses(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        var result = new Dictionary<int, string>();
        // Lines look like: "56374;ok".
        foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(';', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            // int.TryParse with the default style accepts surrounding whitespace, so " 12" parses
            // while "12a" is skipped.
            if (!int.TryParse(parts[0], out var id)) continue;
            result[id] = parts[1].Trim();
        }
        return result;
    }

    /// <summary>
    /// Copies favorite marks from the current ServersSource onto the freshly loaded objects,
    /// matching countries by code and servers by id. It only sets flags to true and does nothing
    /// when either list is empty. Example: if country "de" and server 12 were favorites, the new
    /// "de" group and the new server 12 are marked, and every other object keeps what the loader
    /// set.
    /// </summary>
    private void SyncFavoriteServers(List<CountryServer> newCountryServers)
    {
        if (newCountryServers == null || !newCountryServers.Any() || !ServersSource.Any())
            return;

        ServiceLocator.Logger.LogInformation("Syncing favorite servers...");

        // 1. Collect favorite countries from current source
        var favoriteCountries = ServersSource
            .Where(cs => cs.IsFavorite)
            .ToDictionary(cs => cs.CountryCode ?? string.Empty, cs => cs);

        // 2. Collect favorite servers from current source (grouped by ID)
        var favoriteServers = ServersSource
            .SelectMany(cs => cs.Servers)
            .Where(s => s.IsFavorite && s.Id.HasValue)
            .ToDictionary(s => s.Id.Value, s => s);

        int countryCount = 0;
        int serverCount = 0;

        // 3. Apply favorite status to new source
        foreach (var newCs in newCountryServers)
        {
            // Old null country codes are stored under the empty key, so skipping empty new codes
            // keeps them from matching each other.
            if (!string.IsNullOrEmpty(newCs.CountryCode) && favoriteCountries.ContainsKey(newCs.CountryCode))
            {
                newCs.IsFavorite = true;
                countryCount++;
            }

            foreach (var newServer in newCs.Servers)
            {
                if (newServer.Id.HasValue && favoriteServers.ContainsKey(newServer.Id.Value))
                {
                    newServer.IsFavorite = true;
                    serverCount++;
                }
            }
        }

        ServiceLocator.Logger.LogInformation($"Synced {countryCount} favorite countries and {serverCount} favorite servers.");
    }

    /// <summary>
    /// Acts only for Denied, Expired and NotFound; any other state, including null, leaves
    /// everything as is. It empties both lists and the bypass entries, drops the optimal and
    /// current server, deletes the cached list for the selected code, then publishes the empty
    /// result.
    /// </summary>
    private async Task ClearServers(AuthState? authState)
    {
        if (authState is AuthState.Denied or AuthState.Expired or AuthState.NotFound)
        {
            ServiceLocator.Logger.LogInformation("Start clearing servers");
            ServersSource.Clear();
            SupportedServers.Clear();
            ProviderLocator.VpnBypassProvider.Clear();
            // Set to true so that listeners treat the empty list as final rather than as still
            // loading.
            IsFullyLoaded = true;
            _currentOptimalServer = null;
            CurrentServer = null;

            var code = _authService.GetSelectedCode();
            if (!string.IsNullOrEmpty(code))
            {
                await ServiceLocator.ServersRepository.ClearForCodeAsync(code);
            }

            // isUpdated is false, so an emptied list is not announced as an update.
            WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers, false));

            // Resets the stored next-update time to zero after the list is wiped.
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextUpdateServerListTimeStamp", (long)0));
        }
    }

    /// <summary>
    /// A call within ConnectDelay of the last accepted one is ignored entirely, and an accepted
    /// call moves the window even when the server is null. The optimal flag is stored on every
    /// accepted call. The server itself is applied only when its id differs from the stored one or
    /// the VPN is disconnected, so reselecting the same server while connected changes nothing
    /// else. With isNotify false, the id is still persisted but SelectedServerChangedMessage is not
    /// sent.
    /// </summary>
    public void SelectServer(Models.Server.Server server, bool isOptimal = false, bool isNotify = true)
    {
        if (DateTimeOffset.Now < _nextConnectionTimespan)
        {
            ServiceLocator.Logger.LogInformation($"Cannot change server until {_nextConnectionTimespan}. Current time: {DateTimeOffset.Now}");
            return;
        }

        _nextConnectionTimespan = DateTimeOffset.Now.AddSeconds(ConnectDelay);
        var oldServerId = SettingsProvider.Instance.GetSetting<int>("SelectedServerId");
        ServiceLocator.Logger.LogInformation($"Change server from {oldServerId} to {server?.Id ?? -1}");
        IsOptimal = isOptimal;
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("IsSelectedServerOptimal", isOptimal));

        // A null server, or one without an id, leaves CurrentServer and SelectedServerId
        // unchanged.
        if (server?.Id is int serverId)
        {
            if (serverId != oldServerId || ServiceLocator.VpnService.CurrentState == VpnState.Disconnected)
            {
                CurrentServer = server;
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedServerId", serverId));
                if (isNotify)
                {
                    WeakReferenceMessenger.Default.Send(new SelectedServerChangedMessage(server));
                }
            }
        }
    }

    /// <summary>
    /// Stores the auto-connect choice separately from the manual selection and without the
    /// SelectServer throttle. A null server, a server without an id, or the id already stored sends
    /// nothing.
    /// </summary>
    public void SelectAutoConnectServer(Models.Server.Server server)
    {
        var oldServerId = SettingsProvider.Instance.GetSetting<int>("AutomationSelectedServerId");
        ServiceLocator.Logger.LogInformation($"Change auto-connect server from {oldServerId} to {server?.Id ?? -1}");
        if (server?.Id is int serverId)
        {
            if (serverId != oldServerId)
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutomationSelectedServerId", serverId));
                WeakReferenceMessenger.Default.Send(new SelectedAutomationServerChangedMessage(server));
            }
        }
    }

    /// <summary>
    /// Stores -1, which GetCurrentServer reads as a request to use the optimal server;
    /// CurrentServer itself is not cleared here.
    /// </summary>
    public void ResetSelectedServer()
    {
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedServerId", -1));
    }

    /// <summary>
    /// Resolves the server to use. It takes the optimal one when IsOptimal is set or the stored id
    /// is -1, otherwise the cached CurrentServer, otherwise the first server in ServersSource whose
    /// id matches the stored id. The result, possibly null, is written back to CurrentServer.
    /// </summary>
    public Models.Server.Server GetCurrentServer()
    {
        var selectedServer = CurrentServer;
        var selectedServerId = SettingsProvider.Instance.GetSetting<int>("SelectedServerId");
        if (IsOptimal || selectedServerId == -1)
        {
            // Force optimal server
            IsOptimal = true;
            // Sets IsOptimal in memory only; unlike SelectServer, this path sends no settings
            // message.
            selectedServer = GetCurrentOptimalServer();
        }
        else if (selectedServer == null)
        {
            // Each country contributes its first matching server or null. OfType drops the nulls
            // and the loop takes the first hit, so an id that is not found leaves the result null.
            foreach (var server in ServersSource.Select(countryServer => countryServer.Servers?.FirstOrDefault(s => s.Id == selectedServerId)).OfType<Models.Server.Server>())
            {
                selectedServer = server;
                break;
            }
        }

        CurrentServer = selectedServer;
        return selectedServer;
    }

    /// <summary>
    /// The Autoconnect setting byte is cast to AutoconnectMode; any value other than the two
    /// handled modes returns null.
    /// </summary>
    public Models.Server.Server GetServerForAutoConnect()
    {
        var serverModeType = (AutoconnectMode)SettingsProvider.Instance.GetSetting<byte>("Autoconnect");
        switch (serverModeType)
        {
            case AutoconnectMode.LastSelectedCountry:
                {
                    // If the stored id is not in the list, the first server of the first country
                    // is used; an empty list yields null.
                    var selectedServerId = SettingsProvider.Instance.GetSetting<int>("AutomationSelectedServerId");
                    // Autolocation of server for autoconnect.
                    return ServersSource.SelectMany(cs => cs.Servers).FirstOrDefault(s => s.Id == selectedServerId) ?? ServersSource.SelectMany(cs => cs.Servers).FirstOrDefault();
                }

            case AutoconnectMode.OptimalServer:
                return GetCurrentOptimalServer();
            default:
                // We do nothing
                return null;
        }
    }

    /// <summary>
    /// Only returns the stored field and does not pick a server.
    /// </summary>
    public Models.Server.Server GetCurrentOptimalServer()
    {
        return _currentOptimalServer;
    }

    /// <summary>
    /// Falls back to the stored SelectedServerName when no server is known. NameEn is used only for
    /// "en", and NameRu for any other language. In optimal mode only the part before the first
    /// comma is kept and the optimal label is appended, so "Alpha, Beta" becomes "Alpha, " followed
    /// by the label; an empty name then gives an empty string. Outside optimal mode the full name
    /// is returned.
    /// </summary>
    public string GetCurrentServerName(Models.Server.Server server = null)
    {
        var currentServer = server ?? GetCurrentServer();
        if (currentServer == null)
        {
            return SettingsProvider.Instance.GetSetting<string>("SelectedServerName");
        }

        var currentLanguage = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
        var currentName = currentLanguage == "en" ? currentServer.NameEn : currentServer.NameRu;
        var currentNames = currentName?.Split(',').FirstOrDefault()?.Trim();
        if (IsOptimal)
        {
            // FindResource throws when the key is missing, unlike the TryFindResource calls
            // elsewhere, so the OptimalServerString resource must exist.
            var optimalPostfix = Application.Current.FindResource("OptimalServerString") as string;
            if (!string.IsNullOrEmpty(currentName))
            {
                return $"{currentNames}, {optimalPostfix}";
            }

            return string.Empty;
        }

        return currentName ?? string.Empty;
    }

    /// <summary>
    /// Fetches the full list for the selected code and turns it into country groups. It returns
    /// null rather than throwing for a kill switch, an empty code, exhausted retries, a failed or
    /// unparseable response or any exception, and records the reason through the Register methods.
    /// On success it also updates bypass routes and Xray configs, merges server states, settles
    /// requested countries and replaces the cached list for the code.
    /// </summary>
    private async Task<List<CountryServer>> LoadServersAsync(AuthState? authState, CancellationToken? cancellationToken = default)
    {
        if (beltetro.ellaLin.Core.Providers.ProviderLocator.KillSwitchProvider.IsActive)
        {
            return null;
        }

        var code = _authService.GetSelectedCode() ?? string.Empty;
        ServiceLocator.Logger.LogInformation($"Start loading servers for code: {MaskCode(code)}");
        if (string.IsNullOrEmpty(code)) return null;

        // Fresh attempt: drop the previous error context.
        ClearLastLoadError();
        // The endpoint template is kept for DispatchLastLoadError, which maps it to a friendly
        // name, so it has to match the request sent below.
        _lastLoadErrorEndpoint = "/api/serverlist.php?out=js&code={0}&tls-crypt=1&tls-crypt-v2=1&obf-udp&signal&awg&xray&obf-wss&v2";

        // Background updates use the background retry policy and pass that flag to the Xray
        // update; DispatchLastLoadError also stays silent for them.
        var isBackground = SettingsProvider.Instance.GetSetting<bool>("ServerUpdatedInBackground");

        try
        {
            var retryPolicy = isBackground ? RetryTimeoutProvider.Background : RetryTimeoutProvider.Init;
            var timeoutProvider = beltetro.ellaLin.Core.Providers.ProviderLocator.RetryTimeoutProvider;

            HttpResponseMessage serversResp = null;
            int attempt = 0;
            while (attempt < retryPolicy.MaxAttempts)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                // Every exception filter below catches only before the last attempt. An exception
                // on the last attempt escapes to the outer catches, which register the error and
                // return null.
                try
                {
                    using var requestBuilder = _requestBuilderFactory.Create();
                    TimeSpan attemptTimeout = timeoutProvider.GetTimeout(retryPolicy, attempt);
                    serversResp = await requestBuilder.Create()
                        .SetTimeout(attemptTimeout)
                        .Get(string.Format(
                                "/api/serverlist.php?out=js&code={0}&tls-crypt=1&tls-crypt-v2=1&obf-udp&signal&awg&xray&obf-wss&v2",
                                code))
                                        .SendAsync();

                    cancellationToken?.ThrowIfCancellationRequested();

                    if (serversResp.IsSuccessStatusCode)
                        break;

                    // A non-success status is only logged and the loop retries; after the last
                    // attempt serversResp still holds that response for RegisterHttpError below.
                    ServiceLocator.Logger.LogInformation($"LoadServersAsync attempt {attempt + 1}/{retryPolicy.MaxAttempts}: HTTP {(int)serversResp.StatusCode}");
                }
                catch (AuthenticationException) when (attempt < retryPolicy.MaxAttempts - 1)
                {
                    ServiceLocator.Logger.LogInformation("LoadServersAsync: TLS error, retrying...");
                }
                catch (TaskCanceledException) when (attempt < retryPolicy.MaxAttempts - 1)
                {
                    ServiceLocator.Logger.LogInformation("LoadServersAsync: timeout, retrying...");
                }
                catch (TimeoutException) when (attempt < retryPolicy.MaxAttempts - 1)
                {
                    ServiceLocator.Logger.LogInformation("LoadServersAsync: timeout, retrying...");
                }
                catch (HttpRequestException ex) when (attempt < retryPolicy.MaxAttempts - 1)
                {
                    ServiceLocator.Logger.LogInformation("LoadServersAsync: HTTP error, retrying... (" + ex.Message + ")");
                }
                catch (SocketException ex) when (attempt < retryPolicy.MaxAttempts - 1)
                {
                    ServiceLocator.Logger.LogInformation("LoadServersAsync: socket error, retrying... (" + ex.Message + ")");
                }
                catch (Exception ex) when (attempt < retryPolicy.MaxAttempts - 1)
                {
                    ServiceLocator.Logger.LogInformation("LoadServersAsync: error, retrying... (" + ex.Message + ")");
                }

                if (attempt < retryPolicy.MaxAttempts - 1)
                {
                    // The retry delay is skipped after the final attempt and does not observe the
                    // cancellation token.
                    await Task.Delay(timeoutProvider.GetRetryDelay(retryPolicy, attempt));
                }

                attempt++;
            }

            // Guards against a loop that stored no response. The outer HttpRequestException
            // handler registers this as a generic connection error, because the exception has no
            // inner socket error.
            if (serversResp == null)
                throw new HttpRequestException("All retry attempts for LoadServersAsync failed");

            cancellationToken?.ThrowIfCancellationRequested();

            ServiceLocator.Logger.LogInformation($"Status code of loading servers: {serversResp.StatusCode}");

            Dictionary<string, Models.Server.Server> servers = null;
            if (serversResp.IsSuccessStatusCode)
            {
                try
                {
                    var serversResponse = await ResponseParser.DeserializeAsync<ServersResponse>(serversResp);
                    servers = serversResponse?.Items;
                    // Bypass data comes from the same reply and is updated together with the
                    // parsed list.
                    ProviderLocator.VpnBypassProvider.Update(serversResponse?.Vpncp, serversResponse?.Routes);
                }
                catch (Exception ex)
                {
                    // The raw body decides the error kind: blank means an empty reply, and
                    // anything else is summarized as a parse failure.
                    var body = await SafeReadBodyAsStringAsync(serversResp);
                    if (string.IsNullOrWhiteSpace(body))
                        RegisterEmptyResponseError();
                    else
                        RegisterParseError(body);
                    ServiceLocator.Logger.LogInformation("Parse error during loading servers: " + ex.Message);
                    servers = null;
                }

                // Both a parse exception and a parsed reply without items end here, so either case
                // registers an empty-body or parse error from the raw body.
                if (servers == null || servers.Values.Count == 0)
                {
                    // Server returned 200 but body is unparseable, or parsed body
                    // has no usable servers — record a "no usable data" hint so
                    // the user learns about it instead of seeing silence.
                    var body = await SafeReadBodyAsStringAsync(serversResp);
                    if (string.IsNullOrWhiteSpace(body))
                        RegisterEmptyResponseError();
                    else
                        RegisterParseError(body);
                }
            }
            else
            {
                var body = await SafeReadBodyAsStringAsync(serversResp);
                // A non-success reply records its status code and a summary of the body.
                RegisterHttpError(serversResp, body);
            }

            ServiceLocator.Logger.LogInformation($"Loaded {servers?.Count ?? 0} servers");
            // Null or empty servers return null; the Register calls above have already stored the
            // reason.
            if (servers?.Any() != true)
                return null;

            // Stored for the IsFullyLoaded check in InitializeServersAsync.
            _loadedServersCount = servers.Count;

            // Only servers without an Xray config are passed, and this update is awaited, unlike
            // the fire-and-forget update on the cache path.
            var serversWithoutConfigs = ProviderLocator.XrayProvider.GetServersWithoutConfigs(servers.Values.ToList());
            await ProviderLocator.XrayProvider.UpdateConfigAsync(code, serversWithoutConfigs, isBackground);

            int deletedCodesCount = 0;
            List<string> deletedCountryNames = new();
            List<string> savedCodes;

            Dictionary<int, string> keyValuePairs = null;
            // The status lookup is a single request with no retry or explicit timeout. Any failure
            // leaves an empty map, so every server falls back to ServerStateOk below.
            try
            {
                using var requestBuilderForStatuses = _requestBuilderFactory.Create();

                var statusesResp = await requestBuilderForStatuses.Create()
                    .Get("/api/server_status.php")
                    .SendAsync();

                string statusesContent = statusesResp.IsSuccessStatusCode ? await ResponseParser.DeserializeToStringAsync(statusesResp) : string.Empty;

                //фиксируем коды, переданные по запросу
                keyValuePairs = ParseServerStatuses(statusesContent) ?? new Dictionary<int, string>();
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"Failed to load server statuses: {ex.Message}");
                keyValuePairs = new Dictionary<int, string>();
            }
            try
            {
                // Codes of countries the user asked for; a repository failure is treated as no
                // requests.
                savedCodes = await ServiceLocator.RequestedCountriesRepository.GetAllAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"Failed to load requested countries: {ex.Message}");
                savedCodes = new List<string>();
            }

            // Copy taken before the grouping removes fulfilled codes from savedCodes, so the
            // difference computed later is exactly the fulfilled set.
            var countries = savedCodes.ToList();

            // The final ToList runs this lambda, together with the savedCodes removals and
            // counters, before deletedCodesCount is read below.
            var countryServers = servers.Values
                .GroupBy(s => s.CountryCode)
                .Select(g =>
                {
                    var firstServer = g.FirstOrDefault();
                    //на сервере пишется дважды одно и то же через запятую. обрезаем
                    var currentCountryEn = firstServer?.NameEn?.Split(',').FirstOrDefault()?.Trim();
                    var currentCountryRu = firstServer?.NameRu?.Split(',').FirstOrDefault()?.Trim();

                    // Если пришедший код был в запросе - удаляем его из запроса
                    if (g.Key != null && savedCodes.Remove(g.Key))
                    {
                        // Example: saved codes de, fr and jp with de and jp in the reply leave
                        // savedCodes as fr and a count of 2. A name is queued only when both
                        // languages have one, using the Ru name for "ru" and the En name
                        // otherwise.
                        deletedCodesCount++;
                        if (!string.IsNullOrWhiteSpace(currentCountryRu) && !string.IsNullOrWhiteSpace(currentCountryEn))
                        {
                            var currentLanguage = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
                            deletedCountryNames.Add(currentLanguage == "ru" ? currentCountryRu : currentCountryEn);
                        }
                    }

                    var countryServer = new CountryServer
                    {
                        CountryCode = g.Key,
                        CountryNameEn = currentCountryEn,
                        CountryNameRu = currentCountryRu
                    };

                    var currentServers = g.Select(server =>
                    {
                        try
                        {
                            // The indexer throws for an id missing from the map, and Value throws
                            // for a null id; in either case the catch marks the server
                            // ServerStateOk. Example: the map {12: "down"} gives server 12 "down"
                            // and server 13 "ok".
                            server.State = keyValuePairs?[server.Id.Value];
                        }
                        catch
                        {
                            server.State = ServerStateOk;
                        }
                        // The back-reference is set on each server before the group's list is
                        // assigned below.
                        server.CountryServer = countryServer;
                        return server;
                    }).ToList();

                    // И только после чего объявление countryServer присваивает серверы
                    countryServer.Servers = new List<Models.Server.Server>(currentServers);

                    return countryServer;
                })
                .ToList();

            ServiceLocator.Logger.LogInformation($"Loaded {countryServers.Count} country servers");

            if (deletedCodesCount > 0)
            {
                ServiceLocator.Logger.LogInformation($"{deletedCodesCount} servers by request were added.");

                try
                {
                    // countries.Except(savedCodes) yields only the codes removed above. A failure
                    // here is logged, and ServersAddedMessage is still sent.
                    await ServiceLocator.RequestedCountriesRepository.RemoveRangeAsync(countries.Except(savedCodes).ToList());
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError($"Failed to remove fulfilled requested countries: {ex.Message}");
                }

                WeakReferenceMessenger.Default.Send(new ServersAddedMessage(deletedCodesCount, deletedCountryNames));
            }

            // The cache entry for this code is replaced only with a non-empty result, so a failed
            // load leaves the previous cache for InitializeServersAsync.
            if (countryServers.Any() && !string.IsNullOrEmpty(code))
            {
                await ServiceLocator.ServersRepository.ReplaceForCodeAsync(code, countryServers);
            }

            return countryServers;
        }
        catch (AuthenticationException ex)
        {
            // Each outer handler maps one exception type to a single user-facing first line and
            // returns null.
            RegisterTlsError(ex.Message);
            ServiceLocator.Logger.LogInformation($"TLS Error during loading servers. {ex.Message}");
            return null;
        }
        catch (TaskCanceledException taskCanceledEx)
        {
            RegisterTimeoutError(taskCanceledEx.Message);
            ServiceLocator.Logger.LogInformation($"Timeout error(Canceled) during loading servers. {taskCanceledEx.Message}");
            return null;
        }
        catch (TimeoutException timeoutEx)
        {
            RegisterTimeoutError(timeoutEx.Message);
            ServiceLocator.Logger.LogInformation($"Timeout error during loading servers. {timeoutEx.Message}");
            return null;
        }
        catch (HttpRequestException httpEx)
        {
            // A wrapped SocketException gets the socket-specific text; other HTTP failures get the
            // generic prefix.
            if (httpEx.InnerException is SocketException innerSocketEx)
                RegisterSocketError(innerSocketEx);
            else
                RegisterGenericConnectionError(httpEx.Message);
            ServiceLocator.Logger.LogInformation($"Http request error during loading servers. {httpEx.Message}");
            return null;
        }
        catch (SocketException socketEx)
        {
            RegisterSocketError(socketEx);
            ServiceLocator.Logger.LogInformation($"Socket error during loading servers. {socketEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            // Anything else, including an OperationCanceledException from the token checks, is
            // registered as a generic connection error and yields null.
            RegisterGenericConnectionError(ex.Message);
            ServiceLocator.Logger.LogInformation($"Error during loading servers. {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Pages through the server list, starting at five items per page with a one-second pause
    /// before every request, merges pages into one dictionary by key and reports progress through
    /// StatusChangedMessage. A connection-level exception stops the loop and returns what was
    /// gathered so far; only cancellation throws. An empty or failed page first drops the size to
    /// two. After that, an ActiveCode retries the same page up to ten times with ten-second pauses,
    /// and other states stop.
    /// </summary>
    private async Task<Dictionary<string, Models.Server.Server>> LoadServersByPagesAsync(
        string code,
        IHttpRequestBuilder serversRequestBuilder,
        AuthState? authState,
        CancellationToken? cancellationToken)
    {
        var servers = new Dictionary<string, Models.Server.Server>();
        bool isWorking = true;
        int perPage = 5;
        int totalPages = 0;
        int totalItems = 0;
        int loadedItemsCount = 0;
        int attemptsCount = 0;
        int delay = 1000;
        string message = "0%";

        ServiceLocator.Logger.LogInformation("Start loading servers by pages");
        WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
            StatusType.Message,
            ProgressStatusType.Progress,
            new List<string> { message },
            true,
            default,
            true,
            "",
            "",
            "",
            "",
            false));

        // -1 marks the total as unknown until a page is parsed, so the IsFullyLoaded comparison in
        // InitializeServersAsync fails until then.
        _expectedServersCount = -1;
        _lastLoadErrorEndpoint = "/api/serverlist.php?out=js&code={0}&tls-crypt=1&tls-crypt-v2=1&obf-udp&signal&awg&page={1}&per_page={2}";
        while (isWorking)
        {
            cancellationToken?.ThrowIfCancellationRequested();

            await Task.Delay(delay, cancellationToken ?? CancellationToken.None);

            cancellationToken?.ThrowIfCancellationRequested();

            // The page number comes from the count of distinct servers already added, so a change
            // of page size resumes near the same position. Example: 10 loaded at 5 per page asks
            // for page 3; after switching to 2 per page, the same count asks for page 6.
            int offset = loadedItemsCount;
            int apiPage = (offset / perPage) + 1;

            ServiceLocator.Logger.LogInformation($"Offset: {offset}. Page: {apiPage}");

            HttpResponseMessage serversResp;
            try
            {
                serversResp = await serversRequestBuilder.Create()
                    .Get(string.Format(
                            "/api/serverlist.php?out=js&code={0}&tls-crypt=1&tls-crypt-v2=1&obf-udp&signal&awg&page={1}&per_page={2}",
                            code,
                            apiPage,
                            perPage))
                    .SendAsync();
            }
            catch (AuthenticationException ex)
            {
                RegisterTlsError(ex.Message);
                break;
            }
            catch (TaskCanceledException ex)
            {
                RegisterTimeoutError(ex.Message);
                break;
            }
            catch (TimeoutException ex)
            {
                RegisterTimeoutError(ex.Message);
                break;
            }
            catch (HttpRequestException ex)
            {
                if (ex.InnerException is SocketException socketEx)
                    RegisterSocketError(socketEx);
                else
                    RegisterGenericConnectionError(ex.Message);
                break;
            }
            catch (SocketException socketEx)
            {
                RegisterSocketError(socketEx);
                break;
            }
            catch (Exception ex)
            {
                RegisterGenericConnectionError(ex.Message);
                break;
            }

            ServiceLocator.Logger.LogInformation($"StatusCode during loading servers by pages: {serversResp.StatusCode}");

            if (serversResp.IsSuccessStatusCode)
            {
                ServerPagination deserializedServerPagination = null;
                try
                {
                    deserializedServerPagination = await ResponseParser.DeserializeAsync<ServerPagination>(serversResp);
                }
                catch (Exception ex)
                {
                    var body = await SafeReadBodyAsStringAsync(serversResp);
                    if (string.IsNullOrWhiteSpace(body))
                        RegisterEmptyResponseError();
                    else
                        RegisterParseError(body);
                    ServiceLocator.Logger.LogInformation("Parse error during loading servers by pages: " + ex.Message);
                }

                if (deserializedServerPagination?.Items == null)
                {
                    var body = await SafeReadBodyAsStringAsync(serversResp);
                    if (string.IsNullOrWhiteSpace(body))
                        RegisterEmptyResponseError();
                    else
                        RegisterParseError(body);
                }

                if (deserializedServerPagination?.Items != null && deserializedServerPagination.Items.Count > 0)
                {
                    attemptsCount = 0;
                    delay = 1000;

                    int addedCount = 0;
                    // Keys already present are skipped, so overlapping pages after a size change
                    // are not counted twice.
                    foreach (var server in deserializedServerPagination.Items.Where(server => !servers.ContainsKey(server.Key)))
                    {
                        servers.Add(server.Key, server.Value);
                        addedCount++;
                    }

                    ServiceLocator.Logger.LogInformation($"Loaded {deserializedServerPagination.Items?.Count ?? -1} servers. Added: {addedCount}");

                    loadedItemsCount += addedCount;

                    // The total is read once, from the first page that parses; Pages is a string
                    // and is ignored if it is not an integer. The item estimate always uses five
                    // per page, so Pages "4" gives totalItems 20 and _expectedServersCount 20.
                    if (totalPages == 0 && int.TryParse(deserializedServerPagination.Pages, out int parsedTotalPages))
                    {
                        totalPages = parsedTotalPages;
                        totalItems = totalPages * 5;
                        _expectedServersCount = totalItems;
                        ServiceLocator.Logger.LogInformation($"TotalPages: {totalPages}. TotalItems: {totalItems}");
                    }

                    // A short page lowers the expected count by the shortfall; a last page adding
                    // 3 of 5 turns 20 into 18.
                    if (addedCount < perPage)
                    {
                        _expectedServersCount -= (perPage - addedCount);
                    }

                    // Example: 12 of 20 loaded gives 60 percent. The last known page is forced to
                    // 100, and the value is capped at 100.
                    var loadingProgress = totalItems > 0
                        ? (int)((double)loadedItemsCount / totalItems * 100)
                        : 0;
                    if (totalPages > 0 && apiPage >= totalPages)
                    {
                        loadingProgress = 100;
                    }
                    loadingProgress = Math.Min(loadingProgress, 100);

                    // States other than ActiveCode also see page numbers, for example "60%. (3 /
                    // 4)".
                    message = authState != AuthState.ActiveCode && totalPages > 0
                        ? $"{loadingProgress}%. ({apiPage} / {totalPages})"
                        : $"{loadingProgress}%";

                    ServiceLocator.Logger.LogInformation($"{message} - Loaded {loadedItemsCount}/{totalItems} items (Page {apiPage}, {perPage} per page)");

                    // The loop stops on a page that added nothing new, once the estimated total is
                    // reached, or at the last known page. If Pages did not parse, totalPages and
                    // totalItems stay 0, so the first page that adds items ends the loop.
                    if (addedCount == 0 || loadedItemsCount >= totalItems || apiPage >= totalPages)
                    {
                        isWorking = false;
                    }
                }
                else if (perPage != 2)
                {
                    // An empty page at five per page switches to two per page and recomputes the
                    // page count from the estimate, so 20 items become 10 pages; the retry counter
                    // and delay are reset.
                    ServiceLocator.Logger.LogInformation($"Try to load with smaller perPage size. {2}");
                    attemptsCount = 0;
                    delay = 1000;
                    perPage = 2;

                    if (totalItems > 0)
                    {
                        totalPages = (int)Math.Ceiling((double)totalItems / perPage);
                        ServiceLocator.Logger.LogInformation($"TotalPages: {totalPages}");
                    }

                    var loadingProgress = totalItems > 0
                        ? (int)((double)loadedItemsCount / totalItems * 100)
                        : 0;
                    if (totalPages > 0 && apiPage >= totalPages)
                    {
                        loadingProgress = 100;
                    }
                    loadingProgress = Math.Min(loadingProgress, 100);

                    message = authState != AuthState.ActiveCode && totalPages > 0
                        ? $"{loadingProgress}%. ({apiPage} / {totalPages})"
                        : $"{loadingProgress}%";

                    ServiceLocator.Logger.LogInformation($"{message} - Retrying with {perPage} per page, loaded {loadedItemsCount}/{totalItems} items");
                }
                else
                {
                    // At two per page, an ActiveCode keeps retrying the same page up to ten times
                    // with a ten-second pause; other states, or a failure once the counter reaches
                    // ten, end the loop.
                    if (authState == AuthState.ActiveCode && attemptsCount < 10)
                    {
                        ServiceLocator.Logger.LogInformation($"Attempts: {attemptsCount / 10}. Loaded {loadedItemsCount}/{totalItems} items (Page {apiPage}, {perPage} per page)");
                        attemptsCount++;
                        delay = 10000;
                    }
                    else
                    {
                        ServiceLocator.Logger.LogInformation("Already using the smallest page size and still failing");
                        isWorking = false;
                    }
                }
            }
            else
            {
                // HTTP failures follow the same size drop, but continue skips the progress message
                // and goes straight to the next one-second pause.
                if (perPage != 2)
                {
                    ServiceLocator.Logger.LogInformation($"Try to load with smaller perPage size. {2}");
                    attemptsCount = 0;
                    delay = 1000;
                    perPage = 2;

                    if (totalItems > 0)
                    {
                        totalPages = (int)Math.Ceiling((double)totalItems / perPage);
                        ServiceLocator.Logger.LogInformation($"TotalPages: {totalPages}");
                    }

                    var loadingProgress = totalItems > 0
                        ? (int)((double)loadedItemsCount / totalItems * 100)
                        : 0;
                    if (totalPages > 0 && apiPage >= totalPages)
                    {
                        loadingProgress = 100;
                    }
                    loadingProgress = Math.Min(loadingProgress, 100);

                    message = authState != AuthState.ActiveCode && totalPages > 0
                        ? $"{loadingProgress}%. ({apiPage} / {totalPages})"
                        : $"{loadingProgress}%";

                    ServiceLocator.Logger.LogInformation($"{message} - Request failed, retrying with {perPage} per page");
                    continue;
                }

                // Each remaining failure records the HTTP error, so the latest status and body are
                // available to DispatchLastLoadError.
                if (authState == AuthState.ActiveCode && attemptsCount < 10)
                {
                    var body = await SafeReadBodyAsStringAsync(serversResp);
                    RegisterHttpError(serversResp, body);
                    ServiceLocator.Logger.LogInformation($"Attempts: {attemptsCount / 10}. Loaded {loadedItemsCount}/{totalItems} items (Page {apiPage}, {perPage} per page)");
                    attemptsCount++;
                    delay = 10000;
                }
                else
                {
                    var body = await SafeReadBodyAsStringAsync(serversResp);
                    RegisterHttpError(serversResp, body);
                    ServiceLocator.Logger.LogInformation("Already using the smallest page size and request failed");
                    isWorking = false;
                }
            }

            // Sent at the end of each iteration that neither broke nor continued, with the
            // progress text and the retry counter out of ten.
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.Message,
                ProgressStatusType.Progress,
                new List<string> { message, $"{attemptsCount}/{10}" },
                true,
                default,
                true,
                "",
                "",
                "",
                "",
                false));
        }

        // Cancellation after the loop throws instead of returning partial results.
        cancellationToken?.ThrowIfCancellationRequested();

        ServiceLocator.Logger.LogInformation($"Loading completed. Total servers loaded: {servers.Count}");
        return servers;
    }

    /// <summary>
    /// Reads the cache under the SelectedCode setting rather than the auth service's selected code.
    /// With no code it returns an empty list, which sends InitializeServersAsync to the API.
    /// </summary>
    private async Task<List<CountryServer>> LoadCachedServersAsync()
    {
        string code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
        if (string.IsNullOrEmpty(code))
        {
            return new List<CountryServer>();
        }

        return await ServiceLocator.ServersRepository.GetByCodeAsync(code);
    }

    private void UpdateSupportedServers()
    {
        ServiceLocator.Logger.LogInformation("Start to updating supported servers");

        var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol");

        SupportedServers.Clear();

        // If Auto protocol selected, all servers are supported - done
        if (protocol == VpnProtocol.Auto)
        {
            SupportedServers.AddRange(ServersSource);
            ServiceLocator.Logger.LogInformation($"Auto protocol: all {SupportedServers.Count} servers supported");
            return;
        }

        // Основная фильтрация серверов
        SupportedServers.AddRange(ServersSource.Where(s =>
        {
            var filterServers = s.Servers.Where(server => server.Services?.ContainsKey(protocol.ToString().ToLower()) == true).ToList();
            // Evaluated once per country and shared by all of that country's servers.
            bool obfuscationCheckRequired = ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.Shadowsocks);
            var items = filterServers.Where(server =>
            {
                var check = true;
                if (protocol == VpnProtocol.Shadowsocks)
                {
                    var obfKey = string.Empty;
                    var obfPort = -1;
                    try
                    {
                        obfKey = server.Services[protocol.ToString()].Obfuscation?.Key ?? string.Empty;
                        obfPort = server.Services[protocol.ToString()].Obfuscation?.Port ?? -1;
                    }
                    catch (Exception e)
                    {
                        ServiceLocator.Logger.LogInformation("Error getting obfKey/obfPort " + e.Message);
                    }

                    check = !obfuscationCheckRequired || (!string.IsNullOrEmpty(obfKey) && obfPort != -1);
                }

                return check;
            }).ToList();

            return items.Any();
        }));

        ServiceLocator.Logger.LogInformation($"Filtered {SupportedServers.Count} servers");
    }

    /// <summary>
    /// Only while an access code is active, a change to Protocol or to any key starting with "Obf",
    /// in any case, schedules a debounced rebuild. ServersLoadedMessage with isUpdated false is
    /// sent only when the rebuilt list differs in elements or order from the snapshot.
    /// </summary>
    private async void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        var authState = ServiceLocator.AuthService.State;
        if (authState == beltetro.ellaLin.Models.Enums.AuthState.ActiveCode)
        {
            if (message.Key.Equals("Protocol", StringComparison.OrdinalIgnoreCase) ||
                message.Key.StartsWith("Obf", StringComparison.OrdinalIgnoreCase))
            {
                _updateSupportedServersDebouncer.Debounce(() =>
                {
                    // A snapshot copy is needed because SupportedServers is cleared and refilled
                    // in place.
                    var previousSupportedServers = SupportedServers.ToList();
                    UpdateSupportedServers();

                    if (!previousSupportedServers.SequenceEqual(SupportedServers))
                    {
                        WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers, false));
                    }
                });
            }
        }
    }

    /// <summary>
    /// Logs the first line of each progress status, including the percentages sent by
    /// LoadServersByPagesAsync.
    /// </summary>
    private void OnStatusChanged(object recipient, StatusChangedMessage message)
    {
        if (message.ProgressStatusType == ProgressStatusType.Progress)
        {
            var m = message.Messages.FirstOrDefault();
            if (m != null)
            {
                ServiceLocator.Logger.LogInformation(m);
            }
        }
    }

    /// <summary>
    /// When the network comes back up with an active code, triggers a refresh; the semaphore skips
    /// it if a load is already running. ActiveUsername does not trigger it.
    /// </summary>
    private async void OnNetworkChanged(object recipient, NetworkAvailabilityChangedMessage message)
    {
        var authState = ServiceLocator.AuthService.State;
        if (authState == beltetro.ellaLin.Models.Enums.AuthState.ActiveCode)
        {
            if (message.NetworkStatus == NetworkStatus.Up)
            {
                await RefreshServersAsync();
            }
        }
    }

    /// <summary>
    /// Delegates to ClearServers, which ignores every state except Denied, Expired and NotFound.
    /// </summary>
    private async void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        await ClearServers(message.CurrentState);
    }

    /// <summary>
    /// Called at the start of LoadServersAsync and after a dispatch, so an error from an earlier
    /// attempt is not shown for a later one.
    /// </summary>
    private void ClearLastLoadError()
    {
        _lastLoadErrorFirstLine = null;
        _lastLoadErrorSecondLine = null;
        _lastLoadErrorEndpoint = null;
    }

    /// <summary>
    /// The first line is the prefix plus the numeric status and reason, for example "Server
    /// returned error 503 Service Unavailable"; Trim removes the trailing space when ReasonPhrase
    /// is null.
    /// </summary>
    private void RegisterHttpError(HttpResponseMessage response, string body)
    {
        var httpPrefix = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned error";
        _lastLoadErrorFirstLine = $"{httpPrefix} {(int)response.StatusCode} {response.ReasonPhrase}".Trim();
        _lastLoadErrorSecondLine = BuildServerReplySecondLine(body);
    }

    /// <summary>
    /// The prefix alone becomes the first line, and a summary of the raw body goes into the second.
    /// </summary>
    private void RegisterParseError(string body)
    {
        var parsePrefix = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
        _lastLoadErrorFirstLine = parsePrefix;
        _lastLoadErrorSecondLine = BuildServerReplySecondLine(body);
    }

    /// <summary>
    /// The TLS text is followed by the exception message, and only the first line is set.
    /// </summary>
    private void RegisterTlsError(string message)
    {
        var tlsPrefix = Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString() ?? "Can't establish secure connection to API server: ";
        _lastLoadErrorFirstLine = tlsPrefix + message;
    }

    private void RegisterTimeoutError(string message)
    {
        // Fixed text; the exception message is not shown to the user.
        var timeoutText = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Connection to API server has timed out, check your Internet connection";
        _lastLoadErrorFirstLine = timeoutText;
    }

    private void RegisterSocketError(SocketException ex)
    {
        var dnsErrorText = Application.Current.TryFindResource("DnsResolveErrorString")?.ToString();
        var connResetText = Application.Current.TryFindResource("ConnectionResetErrorString")?.ToString();
        var genericPrefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ";
        // Connection reset and DNS failures (HostNotFound, TryAgain) use dedicated texts, falling
        // back to the exception message when the resource is missing. Other codes get the generic
        // prefix plus the message.
        switch (ex.SocketErrorCode)
        {
            case SocketError.ConnectionReset:
                _lastLoadErrorFirstLine = connResetText ?? ex.Message;
                break;
            case SocketError.HostNotFound:
            case SocketError.TryAgain:
                _lastLoadErrorFirstLine = dnsErrorText ?? ex.Message;
                break;
            default:
                _lastLoadErrorFirstLine = genericPrefix + ex.Message;
                break;
        }
    }

    private void RegisterGenericConnectionError(string message)
    {
        var genericPrefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ";
        _lastLoadErrorFirstLine = genericPrefix + message;
    }

    /// <summary>
    /// Clears the second line so an older body summary does not appear under an empty-reply error.
    /// </summary>
    private void RegisterEmptyResponseError()
    {
        var emptyApiResponseText = Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString() ?? "Server returned empty reply";
        _lastLoadErrorFirstLine = emptyApiResponseText;
        _lastLoadErrorSecondLine = null;
    }

    /// <summary>
    /// Summarizes a body for the second line. A blank body gives the empty-reply text, an HTML body
    /// gives its title capped at 200 characters, and anything else gives the first non-empty line
    /// capped at 100 characters behind a label. Example: "&lt;title&gt; 502 Bad Gateway
    /// &lt;/title&gt;" gives "502 Bad Gateway", and "quota exceeded\nmore" gives "Server reply:
    /// quota exceeded".
    /// </summary>
    private string BuildServerReplySecondLine(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString() ?? "Server returned empty reply";
        }

        // Use the <title> of HTML-style bodies.
        try
        {
            // Singleline lets the lazy match span line breaks inside the title, and IgnoreCase
            // also accepts TITLE.
            var m = System.Text.RegularExpressions.Regex.Match(body, @"<title\s*>\s*(.*?)\s*</title>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            if (m.Success)
            {
                var title = m.Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(title))
                {
                    return title.Length > 200 ? title.Substring(0, 200) : title;
                }
            }
        }
        catch { }

        // Fallback: first non-empty line of the body, capped to keep UI tidy.
        var first = body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? body.Trim();
        // Any failure in the title match falls through to this line-based summary.
        if (first.Length > 100) first = first.Substring(0, 100);
        var label = Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply";
        return $"{label}: {first}";
    }

    /// <summary>
    /// Never throws: a failed read or a null result becomes an empty string, which callers treat as
    /// an empty reply.
    /// </summary>
    private async Task<string> SafeReadBodyAsStringAsync(HttpResponseMessage response)
    {
        try
        {
            return await ResponseParser.DeserializeToStringAsync(response) ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Turns the stored raw error into one Error status: the title and first line as the lines, and
    /// the friendly endpoint name and second line in the detail slots. Nothing is sent without a
    /// first line. A background update returns before clearing, so the error stays stored until the
    /// next load clears it; a shown error is cleared so it is not shown twice.
    /// </summary>
    private void DispatchLastLoadError()
    {
        if (string.IsNullOrWhiteSpace(_lastLoadErrorFirstLine))
        {
            // No captured error: nothing meaningful to show.
            return;
        }

        if (SettingsProvider.Instance.GetSetting<bool>("ServerUpdatedInBackground"))
        {
            // Background updates stay silent.
            return;
        }

        var failedTitle = Application.Current.TryFindResource("FailedDownloadServerListString")?.ToString() ?? "Server list update failed";
        var statusLines = new List<string> { failedTitle, _lastLoadErrorFirstLine };
        WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
            StatusType.Error,
            ProgressStatusType.None,
            statusLines.ToList(),
            false,
            default,
            true,
            beltetro.ellaLin.Helpers.ApiEndpointFriendlyNames.GetFriendlyName(_lastLoadErrorEndpoint),
            string.Empty,
            string.Empty,
            _lastLoadErrorSecondLine ?? string.Empty,
            false));

        ClearLastLoadError();
    }

    /// <summary>
    /// Hides all but the last four characters for logging: "ABCDEFGH" becomes "****EFGH", "ABC"
    /// becomes "***", null becomes "null", and an empty string stays empty.
    /// </summary>
    private static string MaskCode(string code)
    {
        if (string.IsNullOrEmpty(code)) return code ?? "null";
        return code.Length <= 4
            ? new string('*', code.Length)
            : new string('*', code.Length - 4) + code.Substring(code.Length - 4);
    }

    /// <summary>
    /// Rebinds CurrentServer to the object with the same id in the new ServersSource, so it
    /// reflects fresh state and favorites; when the id is gone or negative, the old object is kept.
    /// WeakReferenceMessenger delivers synchronously, so this runs before Send returns in the load
    /// methods.
    /// </summary>
    private void OnServersLoaded(object recipient, ServersLoadedMessage message)
    {
        var currentServer = CurrentServer;
        if (currentServer != null && currentServer.Id.HasValue && currentServer.Id.Value >= 0)
        {
            var updatedServerInfo = ServersSource.SelectMany(s => s.Servers).FirstOrDefault(s => s.Id == CurrentServer.Id);
            if (updatedServerInfo != null)
            {
                CurrentServer = updatedServerInfo;
            }
        }
    }
}

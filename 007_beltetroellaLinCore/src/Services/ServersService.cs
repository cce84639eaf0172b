/*
 * Keeps the in-memory list of VPN servers grouped by country, fills it from a per-code local cache
 * or from the HTTP server-list API, filters it down to the servers usable with the chosen
 * protocol, and tracks the selected and optimal server. Loads run one at a time behind
 * _loadingSemaphore and replace ServersSource under _serversSourceLock. They then call
 * UpdateSupportedServers and announce the result with ServersLoadedMessage, which this class also
 * receives in order to rebind CurrentServer. Network, auth, settings and active-code events start
 * refreshes or clearing, and a failed load leaves error text that DispatchLastLoadError shows
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Messages.Server;
using beltetro.ellaLin.Models.Server;
using CommunityToolkit.Mvvm.Messaging;
using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Core.Services
{
    public partial class ServersService : IServersService
    {
        /// <summary>
        /// State text given to a server when the status map has no entry for its id, or when its id
        /// is missing; see the State assignment in LoadServersAsync.
        /// </summary>
        private const string ServerStateOk = "ok";
        /// <summary>
        /// Number of seconds during which SelectServer ignores further selections after it accepts
        /// one.
        /// </summary>
        private const double ConnectDelay = 1.0;

        /// <summary>
        /// Format string where {0} is the selected code; LoadServersAsync requests it as one single
        /// page, with retries.
        /// </summary>
        private const string ServerListEndpoint =
            "/api/serverlist.php?out=js&code={0}&tls-crypt=1&tls-crypt-v2=1&obf-udp&signal&awg&xray&obf-wss&v2";
        /// <summary>
        /// Format string for LoadServersByPagesAsync: {0} is the code, {1} a one-based page number
        /// and {2} the items per page.
        /// </summary>
        private const string PagedServerListEndpoint =
            "/api/serverlist.php?out=js&code={0}&tls-crypt=1&tls-crypt-v2=1&obf-udp&signal&awg&page={1}&per_page={2}";
        /// <summary>
        /// Replies with plain text holding one id;state pair per line, which ParseServerStatuses
        /// reads.
        /// </summary>
        private const string ServerStatusEndpoint = "/api/server_status.php";

        /// <summary>
        /// Set false when the active code changes, and true once the resulting initialize or
        /// refresh finishes without throwing; the outcome goes out as ServersReadyChangedMessage.
        /// </summary>
        public bool IsReady { get; private set; }

        /// <summary>
        /// Whether the selection is in optimal mode. Restored from IsSelectedServerOptimal at
        /// construction, and rewritten by SelectServer and GetCurrentServer.
        /// </summary>
        public bool IsOptimal { get; private set; }

        private readonly IHttpRequestBuilderFactory _requestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;

        /// <summary>
        /// Optimal server handed out by GetCurrentOptimalServer; set by KeepOptimalServer and
        /// cleared to null by ClearServers.
        /// </summary>
        private Server? _currentOptimalServer = null;

        private readonly IAuthService _authService = ServiceLocator.AuthService;

        /// <summary>
        /// Earliest time at which SelectServer accepts the next change; MinValue lets the first
        /// call through.
        /// </summary>
        private DateTimeOffset _nextConnectionTimespan = DateTimeOffset.MinValue;

        /// <summary>
        /// Allows one server-list load at a time. Public loaders take it with WaitAsync(0) and
        /// return at once when it is held, so a concurrent request is skipped rather than queued.
        /// The background XRay task in InitializeServersAsync waits for it instead.
        /// </summary>
        private readonly SemaphoreSlim _loadingSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Same skip-if-busy guard, used by RefreshServerStatusesAsync. It is separate from the
        /// loading guard, so status polling and list loads do not block each other.
        /// </summary>
        private readonly SemaphoreSlim _statusesSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set after the first load that fills ServersSource; from then on an active-code change
        /// calls RefreshServersAsync instead of InitializeServersAsync.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Expected and loaded item counts, compared in InitializeServersAsync to decide
        /// IsFullyLoaded. An expected count of 0 counts as complete; LoadServersByPagesAsync sets
        /// it to -1 while paging, then to an estimate.
        /// </summary>
        private int _expectedServersCount;
        private int _loadedServersCount;
        /// <summary>
        /// Pending error for the last failed load: a first line, an optional second line describing
        /// the server's reply, and the endpoint whose friendly name is shown. The Register methods
        /// fill these fields; DispatchLastLoadError reads and resets them.
        /// </summary>
        private string? _lastLoadErrorFirstLine;
        private string? _lastLoadErrorSecondLine;
        private string? _lastLoadErrorEndpoint;
        /// <summary>
        /// Flags holding 0 or 1, switched with Interlocked so only one network-triggered refresh
        /// and one auth-triggered clear run at a time; events that arrive during a run are dropped.
        /// </summary>
        private int _networkChangedInFlight;
        private int _authStateChangedInFlight;

        /// <summary>
        /// Every known country group. Each successful load replaces its content wholesale, and
        /// those writes go under _serversSourceLock.
        /// </summary>
        public List<CountryServer> ServersSource { get; } = new List<CountryServer>();

        private readonly object _serversSourceLock = new object();

        /// <summary>
        /// Countries from ServersSource whose AvailableServers is non-empty for the current
        /// protocol; rebuilt in place by UpdateSupportedServers.
        /// </summary>
        public List<CountryServer> SupportedServers { get; } = new List<CountryServer>();

        private readonly Debouncer _updateSupportedServersDebouncer = new Debouncer(1000);

        /// <summary>
        /// Wires the service to its events and restores the persisted flags. The handlers
        /// registered here react to messages that the loads themselves send, so the constructor
        /// must run before any load.
        /// </summary>
        public ServersService()
        {
            _authService.ActiveCodeChanged += (s, e) =>
            {
                // The load runs on a thread-pool task, so the event raiser returns at once.
                // Nothing awaits this task, which is why exceptions are caught inside it.
                Task.Run(async () =>
                {
                    try
                    {
                        IsReady = false;
                        if (!_initialized)
                        {
                            await InitializeServersAsync(SettingsProvider.Instance.GetSetting<string>("ApiDomain", null));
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
                        // Sent whether the load succeeded or threw, so listeners always learn the
                        // final readiness.
                        WeakReferenceMessenger.Default.Send(new ServersReadyChangedMessage(IsReady));
                    }
                });
                IsReady = false;
            };

            // The messenger holds only weak references to this recipient, so registering here does
            // not keep the instance alive.
            WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
            WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
            WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkChanged);
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
            // The service listens to its own ServersLoadedMessage; see OnServersLoaded.
            WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);

            IsOptimal = SettingsProvider.Instance.GetSetting("IsSelectedServerOptimal", false);

            // The timestamp is stored as DateTime ticks, written from
            // LastUpdatedServerListDateTime.Ticks. A value of 0 means never updated and leaves the
            // property at default.
            var lastUpdatedTimestamp = SettingsProvider.Instance.GetSetting<long>("LastUpdatedServerListTimestamp", 0);
            if (lastUpdatedTimestamp > 0)
            {
                LastUpdatedServerListDateTime = new DateTime(lastUpdatedTimestamp);
            }
        }

        public Server? CurrentServer { get; private set; }

        private bool _isFullyLoaded = false;
        /// <summary>
        /// The setter persists the value through IsServerListFullyLoaded only when it actually
        /// changes, so assigning the same value again sends no message.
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

        public DateTime LastUpdatedServerListDateTime { get; private set; }

        /// <summary>
        /// Fills ServersSource at startup. It reads the cache first and calls the API only when the
        /// cache for the selected code is empty; concurrent callers return at once. The finally
        /// block refreshes the optimal server, broadcasts ServersLoadedMessage and releases the
        /// semaphore, including after the early return on the API path and after failures.
        /// </summary>
        public async Task InitializeServersAsync(string apiDomain)
        {
            ServiceLocator.Logger.LogInformation("Start initializing servers.");

            if (!await _loadingSemaphore.WaitAsync(0))
            {
                ServiceLocator.Logger.LogInformation("InitializeServersAsync: Already loading servers, skipping...");
                return;
            }

            bool isUpdatedLoadedServers = false;
            bool fromApi = false;

            try
            {
                try
                {
                    List<CountryServer>? servers;

                    // Always load cache first for immediate UI, then load from API
                    var cachedServers = await LoadCachedServersAsync();
                    // On a cache hit the API is not called here. Only the XRay configs missing for
                    // the cached servers are fetched, on a background task.
                    if (cachedServers.Any())
                    {
                        servers = cachedServers;
                        var code = _authService.GetSelectedCode() ?? string.Empty;
                        if (!string.IsNullOrEmpty(code))
                        {
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await ProviderLocator.XrayProvider.UpdateConfigAsync(code,
                                        ProviderLocator.XrayProvider.GetServersWithoutConfigs(cachedServers.SelectMany(cs => cs.Servers).ToList()),
                                        false);
                                    // A full wait rather than WaitAsync(0). The supported list is
                                    // therefore recomputed only after the current load has
                                    // released the semaphore, and not while another
                                    // semaphore-holding load runs.
                                    await _loadingSemaphore.WaitAsync();
                                    try
                                    {
                                        UpdateSupportedServersAndNotify("XRay configs loaded");
                                    }
                                    finally
                                    {
                                        _loadingSemaphore.Release();
                                    }
                                }
                                catch (Exception e)
                                {
                                    ServiceLocator.Logger.LogError("Failed updating xray config: " + e.Message);
                                }
                            });
                        }
                    }
                    else
                    {
                        fromApi = true;
                        // Reset so that the IsFullyLoaded check below compares counts from this
                        // API load only.
                        _loadedServersCount = 0;

                        servers = await LoadServersAsync(ServiceLocator.AuthService.State);
                        if (servers == null || !servers.Any())
                        {
                            // Shows the recorded error right away, because nothing else fills
                            // ServersSource on this path.
                            DispatchLastLoadError();
                        }
                    }

                    if (servers != null && servers.Any())
                    {
                        lock (_serversSourceLock)
                        {
                            ServersSource.Clear();
                            ServersSource.AddRange(servers);
                        }

                        UpdateSupportedServers();
                        _initialized = true;
                        // Example: an API load with _expectedServersCount 0 and 120 loaded gives
                        // true, while 130 expected and 120 loaded gives false. The cache path
                        // keeps the counts from earlier runs, which are 0 on a first start.
                        IsFullyLoaded = ServersSource.Count > 0 && (_expectedServersCount == 0 || _loadedServersCount == _expectedServersCount);
                        // Counts as fresh data only when the servers came from the API and the
                        // load was complete.
                        isUpdatedLoadedServers = IsFullyLoaded && fromApi;

                        if (fromApi)
                        {
                            LastUpdatedServerListDateTime = DateTime.Now;
                            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));
                            // Returning here still runs the outer finally, so this path also sends
                            // the message and releases the semaphore.
                            return;
                        }

                        // A start from the cache sets the timestamp only if none was restored, so
                        // a restored cache age is kept rather than overwritten with the current
                        // time.
                        if (LastUpdatedServerListDateTime == default)
                        {
                            LastUpdatedServerListDateTime = DateTime.Now;
                            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));
                        }
                    }
                }
                catch
                {
                    // On any failure the list is emptied rather than left half-replaced. The
                    // bypass data is cleared too, and the error recorded by the loader is shown.
                    ProviderLocator.SynchronizationContextProvider.Run(() => ServersSource.Clear(), default);
                    ProviderLocator.VpnBypassProvider.Clear();
                    DispatchLastLoadError();
                }
            }
            finally
            {
                RefreshOptimalServer();
                WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers, isUpdatedLoadedServers));
                _loadingSemaphore.Release();
            }
        }

        /// <summary>
        /// Reloads from the API while the auth state allows it, and falls back to the cache when
        /// the API yields nothing. It is skipped while another load holds the semaphore. Unlike the
        /// token overload, it re-checks the auth state afterwards through ClearServers and
        /// announces results only to Authorized or Guest users.
        /// </summary>
        public async Task RefreshServersAsync()
        {
            if (ServiceLocator.AuthService.State is AuthState.Expired or AuthState.Blocked or AuthState.Unauthorized)
            {
                return;
            }

            if (!await _loadingSemaphore.WaitAsync(0))
            {
                ServiceLocator.Logger.LogInformation("RefreshServersAsync: Already loading servers, skipping...");
                return;
            }

            bool isUpdatedLoadedServers = false;
            ServiceLocator.Logger.LogInformation("Start refreshing servers.");

            try
            {
                // Zeroed so that stale counts from an earlier load do not feed later IsFullyLoaded
                // checks.
                _loadedServersCount = 0;
                _expectedServersCount = 0;

                var loadedServers = await LoadServersAsync(ServiceLocator.AuthService.State);
                var countryServerCollection = loadedServers?.ToList();

                ServiceLocator.Logger.LogInformation($"Loaded {countryServerCollection?.Count ?? 0} servers.");

                if (countryServerCollection?.Any() == true)
                {
                    IsFullyLoaded = true;
                    isUpdatedLoadedServers = IsFullyLoaded || countryServerCollection.Count > ServersSource.Count;
                    ServiceLocator.Logger.LogInformation($"Fully Loaded: {_expectedServersCount}");

                    LastUpdatedServerListDateTime = DateTime.Now;
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));

                    ServiceLocator.Logger.LogInformation("Updating ServersSource.");
                    // Runs before ServersSource is replaced, because it reads the favorites from
                    // the old list and copies them onto the new objects.
                    SyncFavoriteServers(countryServerCollection);

                    lock (_serversSourceLock)
                    {
                        ServersSource.Clear();
                        ServersSource.AddRange(countryServerCollection);
                    }

                    UpdateSupportedServers();
                    RefreshOptimalServer();
                }
                else
                {
                    // The API gave nothing, so the cached list is reused and the user still has
                    // servers. isUpdatedLoadedServers stays false because no new data arrived.
                    var cachedServers = await LoadCachedServersAsync();
                    if (cachedServers.Any())
                    {
                        ServiceLocator.Logger.LogInformation($"RefreshServersAsync: API returned no servers, falling back to {cachedServers.Count} cached.");
                        countryServerCollection = cachedServers;

                        lock (_serversSourceLock)
                        {
                            ServersSource.Clear();
                            ServersSource.AddRange(countryServerCollection);
                        }

                        UpdateSupportedServers();
                        RefreshOptimalServer();
                        IsFullyLoaded = true;
                        isUpdatedLoadedServers = false;
                    }
                    else
                    {
                        // Neither the API nor the cache had servers. The recorded API error is
                        // shown and ServersSource keeps its current content.
                        DispatchLastLoadError();
                    }
                }

                // The auth state is read again because it can change during the awaited load;
                // ClearServers acts only if the new state is Expired, Blocked or Unauthorized.
                await ClearServers(ServiceLocator.AuthService.State);

                if (ServiceLocator.AuthService.State is AuthState.Authorized or AuthState.Guest)
                {
                    // countryServerCollection is null here when the API returned nothing and the
                    // cache was empty; the message then carries null instead of ServersSource.
                    WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, countryServerCollection, SupportedServers, isUpdatedLoadedServers));
                }
            }
            catch (System.Exception exc)
            {
                ServiceLocator.Logger.LogInformation("Error: " + exc.Message);
                DispatchLastLoadError();
            }
            finally
            {
                _loadingSemaphore.Release();
            }
        }

        /// <summary>
        /// Cancellable variant that has no cache fallback and shows no error. The finally block
        /// announces the current ServersSource in every case, so a canceled or failed run re-sends
        /// the previous list.
        /// </summary>
        public async Task RefreshServersAsync(CancellationToken cancellationToken)
        {
            var authServiceState = ServiceLocator.AuthService.State;
            if (authServiceState is AuthState.Expired or AuthState.Blocked or AuthState.Unauthorized)
            {
                return;
            }

            if (!await _loadingSemaphore.WaitAsync(0))
            {
                ServiceLocator.Logger.LogInformation("RefreshServersAsync(CancellationToken): Already loading servers, skipping...");
                return;
            }

            bool isUpdatedLoadedServers = false;
            ServiceLocator.Logger.LogInformation("Start refreshing servers");

            try
            {
                _loadedServersCount = 0;
                _expectedServersCount = 0;

                var loadedServers = await LoadServersAsync(authServiceState, cancellationToken);
                var countryServerCollection = loadedServers?.ToList();
                // Checked again after the load, so a cancellation that arrived during parsing
                // still stops before ServersSource is replaced.
                cancellationToken.ThrowIfCancellationRequested();

                ServiceLocator.Logger.LogInformation($"Loaded {countryServerCollection?.Count ?? 0} servers.");

                if (countryServerCollection != null && countryServerCollection.Any())
                {
                    IsFullyLoaded = true;
                    isUpdatedLoadedServers = IsFullyLoaded || countryServerCollection.Count > ServersSource.Count;
                    ServiceLocator.Logger.LogInformation($"Fully Loaded: {_expectedServersCount}");

                    LastUpdatedServerListDateTime = DateTime.Now;
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastUpdatedServerListTimestamp", LastUpdatedServerListDateTime.Ticks));

                    ServiceLocator.Logger.LogInformation("Updating ServersSource.");
                    SyncFavoriteServers(countryServerCollection);

                    lock (_serversSourceLock)
                    {
                        ServersSource.Clear();
                        ServersSource.AddRange(countryServerCollection);
                    }

                    UpdateSupportedServers();
                    RefreshOptimalServer();
                }
            }
            catch (OperationCanceledException)
            {
                ServiceLocator.Logger.LogInformation("Canceled refreshing servers");
            }
            catch (Exception exc)
            {
                ServiceLocator.Logger.LogInformation("Error during refreshing servers: " + exc.Message);
            }
            finally
            {
                WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers, isUpdatedLoadedServers));
                _loadingSemaphore.Release();
            }
        }

        /// <summary>
        /// Updates the State of servers already loaded from the status endpoint, without reloading
        /// the list. It returns early when the user is not allowed servers, when nothing is loaded,
        /// or when another status refresh is running. Requests retry under the background policy,
        /// and a cancellation ends the method without logging an error.
        /// </summary>
        public async Task RefreshServerStatusesAsync(CancellationToken cancellationToken = default)
        {
            if (ServiceLocator.AuthService.State is AuthState.Expired or AuthState.Blocked or AuthState.Unauthorized)
            {
                return;
            }

            if (ServersSource.Count == 0)
            {
                return;
            }

            if (!await _statusesSemaphore.WaitAsync(0, cancellationToken))
            {
                return;
            }

            try
            {
                var policy = RetryTimeoutProvider.Background;
                var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
                HttpResponseMessage? statusesResp = null;
                int attempt = 0;

                // The loop ends either by break on a success reply or by return after the last
                // attempt. A non-success status on the last attempt also returns, so statusesResp
                // is always a success reply after the loop.
                while (attempt < policy.MaxAttempts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        using (var statusesRequestBuilder = _requestBuilderFactory.Create())
                        {
                            var timeout = timeoutProvider.GetTimeout(policy, attempt);
                            statusesResp = await statusesRequestBuilder
                                .Create(null)
                                .SetTimeout(timeout)
                                .Get(ServerStatusEndpoint)
                                .SendAsync(null);
                            cancellationToken.ThrowIfCancellationRequested();

                            if (statusesResp.IsSuccessStatusCode)
                            {
                                break;
                            }

                            ServiceLocator.Logger.LogInformation($"RefreshServerStatusesAsync: attempt {attempt + 1}/{policy.MaxAttempts} failed with status {(int)statusesResp.StatusCode}");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that a cancellation skips the retry delay and reaches the
                        // outer catch, instead of being logged as a failed attempt.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ServiceLocator.Logger.LogError($"RefreshServerStatusesAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
                    }

                    // Example with MaxAttempts 3: attempts 0 and 1 wait GetRetryDelay before
                    // retrying, and a failure on attempt 2 ends the method.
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

                // An empty or unparsable body gives null or an empty map, and then nothing
                // changes.
                var statuses = ParseServerStatuses(await ResponseParser.DeserializeToStringAsync(statusesResp));
                if (statuses == null || statuses.Count == 0)
                {
                    return;
                }

                int updatedCount = 0;
                List<CountryServer> countryServers;
                // The list is copied under the lock and the copy is iterated, so a load replacing
                // ServersSource meanwhile cannot break the enumeration. The Server objects are
                // shared and updated in place.
                lock (_serversSourceLock)
                {
                    countryServers = ServersSource.ToList();
                }

                foreach (var countryServer in countryServers)
                {
                    if (countryServer.Servers == null)
                    {
                        continue;
                    }

                    foreach (var server in countryServer.Servers)
                    {
                        // Servers without an id, or absent from the reply, keep their state. Only
                        // real changes are counted.
                        if (server.Id.HasValue
                            && statuses.TryGetValue(server.Id.Value, out var state)
                            && server.State != state)
                        {
                            server.State = state;
                            updatedCount++;
                        }
                    }
                }

                ServiceLocator.Logger.LogInformation($"RefreshServerStatusesAsync: updated {updatedCount} server states.");

                // Listeners hear only about replies that changed some state, so identical replies
                // cause no refresh.
                if (updatedCount > 0)
                {
                    WeakReferenceMessenger.Default.Send(new ServersRefreshedMessage());
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Logger.LogError("RefreshServerStatusesAsync failed: " + e.Message);
            }
            finally
            {
                _statusesSemaphore.Release();
            }
        }

        private static Dictionary<int, string>? ParseServerStatuses(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            var statuses = new Dictionary<int, string>();
            foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(';', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && int.TryParse(parts[0], out var id))
                {
                    statuses[id] = parts[1].Trim();
                }
            }

            return statuses;
        }

        /// <summary>
        /// Copies favorite marks from the current ServersSource onto a freshly loaded list. A
        /// country keeps its mark when its code matches, and a server keeps its mark when its id
        /// matches. Nothing happens when either list is empty, and marks are only added on the new
        /// objects, never removed.
        /// </summary>
        private void SyncFavoriteServers(List<CountryServer> newCountryServers)
        {
            if (newCountryServers == null || !newCountryServers.Any() || !ServersSource.Any())
            {
                return;
            }

            ServiceLocator.Logger.LogInformation("Syncing favorite servers...");

            // A null country code maps to an empty key, and the loop below never looks up that key
            // because it skips empty codes.
            var favoriteCountries = ServersSource
                .Where(cs => cs.IsFavorite)
                .ToDictionary(cs => cs.CountryCode ?? string.Empty, cs => cs);
            var favoriteServers = ServersSource
                .SelectMany(cs => cs.Servers)
                .Where(s => s.IsFavorite && s.Id.HasValue)
                .ToDictionary(s => s.Id!.Value, s => s);

            int favoriteCountriesCount = 0;
            int favoriteServersCount = 0;

            foreach (var countryServer in newCountryServers)
            {
                if (!string.IsNullOrEmpty(countryServer.CountryCode) && favoriteCountries.ContainsKey(countryServer.CountryCode))
                {
                    countryServer.IsFavorite = true;
                    favoriteCountriesCount++;
                }

                foreach (var server in countryServer.Servers)
                {
                    if (server.Id.HasValue && favoriteServers.ContainsKey(server.Id.Value))
                    {
                        server.IsFavorite = true;
                        favoriteServersCount++;
                    }
                }
            }

            ServiceLocator.Logger.LogInformation($"Synced {favoriteCountriesCount} favorite countries and {favoriteServersCount} favorite servers.");
        }

        /// <summary>
        /// Resets everything for an auth state that cannot use servers: both lists, the bypass
        /// data, the optimal and current server, and the persisted cache for the selected code.
        /// IsFullyLoaded is set true so the empty list counts as final. For any other state the
        /// method does nothing.
        /// </summary>
        private async Task ClearServers(AuthState? authState)
        {
            if (authState is AuthState.Expired or AuthState.Blocked or AuthState.Unauthorized)
            {
                ServiceLocator.Logger.LogInformation("Start clearing servers");
                ServersSource.Clear();
                SupportedServers.Clear();
                ProviderLocator.VpnBypassProvider.Clear();
                IsFullyLoaded = true;
                _currentOptimalServer = null;
                CurrentServer = null;

                var code = _authService.GetSelectedCode();
                if (!string.IsNullOrEmpty(code))
                {
                    await ServiceLocator.ServersRepository.ClearForCodeAsync(code, default);
                }

                WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers, false));
                // Sets the stored next-update timestamp to zero.
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextUpdateServerListTimeStamp", 0L));
            }
        }

        /// <summary>
        /// Changes the user's server, at most once per ConnectDelay. Example: an accepted call at
        /// t=0.2 s moves the gate to t=1.2 s, so a call at t=0.8 s is dropped. The gate moves even
        /// when the checks below leave the server unchanged, and the same id is applied again only
        /// while the VPN is disconnected.
        /// </summary>
        public void SelectServer(Server server, bool isOptimal = false, bool isNotify = true)
        {
            if (DateTimeOffset.Now < _nextConnectionTimespan)
            {
                ServiceLocator.Logger.LogInformation($"Cannot change server until {_nextConnectionTimespan}. Current time: {DateTimeOffset.Now}");
                return;
            }

            _nextConnectionTimespan = DateTimeOffset.Now.AddSeconds(ConnectDelay);

            var selectedServerId = SettingsProvider.Instance.GetSetting<int>("SelectedServerId", 0);
            ServiceLocator.Logger.LogInformation($"Change server from {selectedServerId} to {server?.Id ?? -1}");

            // Optimal mode is stored before the id check, so it changes even when server is null
            // or its id is unchanged.
            IsOptimal = isOptimal;
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("IsSelectedServerOptimal", isOptimal));

            if (server?.Id is int newServerId
                && (newServerId != selectedServerId || ServiceLocator.VpnService.CurrentState == VpnState.Disconnected))
            {
                CurrentServer = server;
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedServerId", newServerId));

                if (isNotify)
                {
                    WeakReferenceMessenger.Default.Send(new SelectedServerChangedMessage(server));
                }
            }
        }

        /// <summary>
        /// Stores the server used for auto-connect. A null server or an unchanged id is ignored,
        /// and no throttling applies here.
        /// </summary>
        public void SelectAutoConnectServer(Server server)
        {
            var selectedServerId = SettingsProvider.Instance.GetSetting<int>("AutomationSelectedServerId", 0);
            ServiceLocator.Logger.LogInformation($"Change auto-connect server from {selectedServerId} to {server?.Id ?? -1}");

            if (server?.Id is int newServerId && newServerId != selectedServerId)
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutomationSelectedServerId", newServerId));
                WeakReferenceMessenger.Default.Send(new SelectedAutomationServerChangedMessage(server));
            }
        }

        /// <summary>
        /// -1 is the id that GetCurrentServer and GetKeptOptimalServer read as optimal mode.
        /// </summary>
        public void ResetSelectedServer()
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedServerId", -1));
        }

        /// <summary>
        /// Picks the server that optimal mode keeps instead of choosing a new one. That is the
        /// current optimal server while a server change or reconnect is in progress, or the
        /// tunnel's server while connected or broken. The method returns the matching candidate,
        /// else the connected server, which stays null in the change and reconnect cases. It
        /// returns null outside optimal mode or when no id applies.
        /// </summary>
        private Server? GetKeptOptimalServer(List<Server> candidates)
        {
            if (!(IsOptimal || SettingsProvider.Instance.GetSetting<int>("SelectedServerId", 0) == -1))
            {
                return null;
            }

            var vpnService = ServiceLocator.VpnService;
            int? keptServerId = null;
            Server? connectedServer = null;

            if (vpnService.IsChangingServer && vpnService.DisplayedVpnState != VpnState.Disconnected)
            {
                keptServerId = _currentOptimalServer?.Id;
            }
            else if (vpnService.CurrentState == VpnState.Connected || vpnService.IsConnectionBroken)
            {
                connectedServer = vpnService.CurrentServer;
                keptServerId = connectedServer?.Id;
            }
            else if (vpnService.CurrentState == VpnState.Reconnecting)
            {
                keptServerId = _currentOptimalServer?.Id;
            }

            if (!keptServerId.HasValue)
            {
                return null;
            }

            return candidates.FirstOrDefault(server => server.Id == keptServerId) ?? connectedServer;
        }

        /// <summary>
        /// Pins the server the tunnel actually connected to as the optimal server. The matching
        /// object from SupportedServers is preferred; on a miss or a lookup error the connected
        /// object itself is kept, and listeners are told either way.
        /// </summary>
        public void KeepOptimalServer(Server connectedServer)
        {
            Server? candidate = null;
            try
            {
                candidate = SupportedServers
                    .SelectMany(cs => cs.AvailableServers)
                    .FirstOrDefault(server => server.Id == connectedServer.Id);
            }
            catch (Exception e)
            {
                ServiceLocator.Logger.LogError($"Looking up server {connectedServer.Id} among the optimal candidates failed: {e.Message}");
            }

            _currentOptimalServer = candidate ?? connectedServer;
            WeakReferenceMessenger.Default.Send(new OptimalServerRefreshedMessage(_currentOptimalServer));

            var origin = candidate == null ? "not among the candidates" : "a candidate";
            ServiceLocator.Logger.LogInformation($"Kept {connectedServer.Id} as the optimal server: the tunnel connected to it ({origin}).");
        }

        /// <summary>
        /// Resolves the selected server and caches it in CurrentServer. Optimal mode, or a stored
        /// id of -1, returns the optimal server and forces IsOptimal to true. Otherwise an existing
        /// CurrentServer is kept, and only when none is set is the stored id searched across
        /// ServersSource, giving null when it is absent.
        /// </summary>
        public Server? GetCurrentServer()
        {
            var currentServer = CurrentServer;
            int selectedServerId = SettingsProvider.Instance.GetSetting<int>("SelectedServerId", 0);

            if (IsOptimal || selectedServerId == -1)
            {
                IsOptimal = true;
                currentServer = GetCurrentOptimalServer();
            }
            else if (currentServer == null)
            {
                currentServer = ServersSource
                    .Select(countryServer => countryServer.Servers?.FirstOrDefault(s => s.Id == selectedServerId))
                    .OfType<Server>()
                    .FirstOrDefault();
            }

            CurrentServer = currentServer;
            return currentServer;
        }

        /// <summary>
        /// Example: in SelectedServer mode with stored id 42, this returns server 42. If 42 is not
        /// loaded it returns the first server of the first country, and null when the list is
        /// empty. Modes other than Optimal and SelectedServer return null.
        /// </summary>
        public Server? GetServerForAutoConnect()
        {
            var mode = (AutoconnectMode)SettingsProvider.Instance.GetSetting<byte>("Autoconnect", 0);

            switch (mode)
            {
                case AutoconnectMode.Optimal:
                    return GetCurrentOptimalServer();
                case AutoconnectMode.SelectedServer:
                    return ServersSource
                               .SelectMany(cs => cs.Servers)
                               .FirstOrDefault(s => s.Id == SettingsProvider.Instance.GetSetting<int>("AutomationSelectedServerId", 0))
                           ?? ServersSource.SelectMany(cs => cs.Servers).FirstOrDefault();
                default:
                    return null;
            }
        }

        public Server? GetCurrentOptimalServer()
        {
            return _currentOptimalServer;
        }

        /// <summary>
        /// Builds the display name, using the English name when the language is en and the Russian
        /// one otherwise. In optimal mode only the part before the first comma is kept and the
        /// optimal label is appended: Germany, Berlin becomes Germany, followed by the label. An
        /// empty name gives an empty string, and with no server at all the last stored name is
        /// returned.
        /// </summary>
        public string? GetCurrentServerName(Server? server = null)
        {
            var currentServer = server ?? GetCurrentServer();
            if (currentServer == null)
            {
                return SettingsProvider.Instance.GetSetting<string>("SelectedServerName", null);
            }

            var name = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null) == "en"
                ? currentServer.NameEn
                : currentServer.NameRu;
            var countryName = name?.Split(',').FirstOrDefault()?.Trim();

            if (IsOptimal)
            {
                var optimalName = Application.Current.TryFindResource("OptimalServerString") as string;
                if (!string.IsNullOrEmpty(name))
                {
                    return countryName + ", " + optimalName;
                }

                return string.Empty;
            }

            return name ?? string.Empty;
        }

        /// <summary>
        /// Fetches the full list for the selected code in one request, groups it by country,
        /// applies live states, settles requested countries and writes the result to the per-code
        /// cache. No code, no servers or any caught error gives null. Every failure inside the try
        /// leaves a description in the _lastLoadError fields for DispatchLastLoadError.
        /// </summary>
        private async Task<List<CountryServer>?> LoadServersAsync(AuthState? authState, CancellationToken? cancellationToken = default)
        {
            var code = _authService.GetSelectedCode() ?? string.Empty;
            ServiceLocator.Logger.LogInformation("Start loading servers.");

            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            // Cleared first and the endpoint set afterwards, so a later dispatch names this
            // endpoint and no stale message survives.
            ClearLastLoadError();
            _lastLoadErrorEndpoint = ServerListEndpoint;
            // Background runs use the background retry policy, and DispatchLastLoadError shows no
            // error for them.
            bool isBackgroundUpdate = SettingsProvider.Instance.GetSetting<bool>("ServerUpdatedInBackground", false);

            try
            {
                var policy = isBackgroundUpdate ? RetryTimeoutProvider.Background : RetryTimeoutProvider.Init;
                var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
                HttpResponseMessage? serversResp = null;

                // Each failed attempt, whether thrown or a non-success status, waits GetRetryDelay
                // and tries again. Exceptions are rethrown only on the last attempt, so the outer
                // catches classify them. A non-success status does not throw, so after the loop
                // serversResp holds the last reply, success or not.
                for (int attempt = 0; attempt < policy.MaxAttempts; attempt++)
                {
                    cancellationToken?.ThrowIfCancellationRequested();

                    try
                    {
                        using var serversRequestBuilder = _requestBuilderFactory.Create();
                        var timeout = timeoutProvider.GetTimeout(policy, attempt);
                        serversResp = await serversRequestBuilder
                            .Create(null)
                            .SetTimeout(timeout)
                            .Get(string.Format(ServerListEndpoint, code))
                            .SendAsync(null);
                        cancellationToken?.ThrowIfCancellationRequested();

                        if (serversResp.IsSuccessStatusCode)
                        {
                            break;
                        }

                        ServiceLocator.Logger.LogInformation($"LoadServersAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)serversResp.StatusCode}");
                    }
                    catch (AuthenticationException)
                    {
                        if (attempt == policy.MaxAttempts - 1)
                        {
                            throw;
                        }
                        ServiceLocator.Logger.LogInformation("LoadServersAsync: TLS error, retrying...");
                    }
                    catch (TaskCanceledException)
                    {
                        if (attempt == policy.MaxAttempts - 1)
                        {
                            throw;
                        }
                        ServiceLocator.Logger.LogInformation("LoadServersAsync: timeout, retrying...");
                    }
                    catch (TimeoutException)
                    {
                        if (attempt == policy.MaxAttempts - 1)
                        {
                            throw;
                        }
                        ServiceLocator.Logger.LogInformation("LoadServersAsync: timeout, retrying...");
                    }
                    catch (HttpRequestException e)
                    {
                        if (attempt == policy.MaxAttempts - 1)
                        {
                            throw;
                        }
                        ServiceLocator.Logger.LogInformation("LoadServersAsync: HTTP error, retrying... (" + e.Message + ")");
                    }
                    catch (SocketException e)
                    {
                        if (attempt == policy.MaxAttempts - 1)
                        {
                            throw;
                        }
                        ServiceLocator.Logger.LogInformation("LoadServersAsync: socket error, retrying... (" + e.Message + ")");
                    }
                    catch (Exception e)
                    {
                        if (attempt == policy.MaxAttempts - 1)
                        {
                            throw;
                        }
                        ServiceLocator.Logger.LogInformation("LoadServersAsync: error, retrying... (" + e.Message + ")");
                    }

                    if (attempt < policy.MaxAttempts - 1)
                    {
                        await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                    }
                }

                // Reached only when the loop made no request, as when MaxAttempts is zero, because
                // an exception on the last attempt is rethrown instead.
                if (serversResp == null)
                {
                    throw new HttpRequestException("All retry attempts for LoadServersAsync failed");
                }

                cancellationToken?.ThrowIfCancellationRequested();
                ServiceLocator.Logger.LogInformation($"Status code of loading servers: {serversResp.StatusCode}");

                Dictionary<string, Server>? servers = null;

                if (serversResp.IsSuccessStatusCode)
                {
                    try
                    {
                        var serversResponse = await ResponseParser.DeserializeAsync<ServersResponse>(serversResp);
                        servers = serversResponse?.Items;
                        ProviderLocator.VpnBypassProvider.Update(serversResponse?.Vpncp, serversResponse?.Routes);
                    }
                    catch (Exception e)
                    {
                        var body = await SafeReadBodyAsStringAsync(serversResp);
                        if (string.IsNullOrWhiteSpace(body))
                        {
                            RegisterEmptyResponseError();
                        }
                        else
                        {
                            RegisterParseError(body);
                        }

                        ServiceLocator.Logger.LogInformation("Parse error during loading servers: " + e.Message);
                        servers = null;
                    }

                    // An empty or unparsable items map also records an error, built from the title
                    // or first line of the body when there is one.
                    if (servers == null || servers.Values.Count == 0)
                    {
                        var body = await SafeReadBodyAsStringAsync(serversResp);
                        if (string.IsNullOrWhiteSpace(body))
                        {
                            RegisterEmptyResponseError();
                        }
                        else
                        {
                            RegisterParseError(body);
                        }
                    }
                }
                else
                {
                    var body = await SafeReadBodyAsStringAsync(serversResp);
                    RegisterHttpError(serversResp, body);
                }

                ServiceLocator.Logger.LogInformation($"Loaded {servers?.Count ?? 0} servers");

                if (servers == null || !servers.Any())
                {
                    return null;
                }

                // Feeds the IsFullyLoaded comparison in InitializeServersAsync.
                _loadedServersCount = servers.Count;

                // Configs are fetched before grouping, so that IsServerSupported can find these
                // server ids among the usable XRay configs when UpdateSupportedServers runs.
                var serversWithoutConfigs = ProviderLocator.XrayProvider.GetServersWithoutConfigs(servers.Values.ToList());
                await ProviderLocator.XrayProvider.UpdateConfigAsync(code, serversWithoutConfigs, isBackgroundUpdate);

                int deletedCodesCount = 0;
                var deletedCountryNames = new List<string>();

                using var statusRequestBuilder = _requestBuilderFactory.Create();

                // The status call has no timeout or retry of its own. A non-success reply yields
                // an empty string, which ParseServerStatuses turns into null and the ?? below
                // turns into an empty map.
                var statusResp = await statusRequestBuilder
                    .Create(null)
                    .Get(ServerStatusEndpoint)
                    .SendAsync(null);
                var statuses = statusResp.IsSuccessStatusCode
                    ? await ResponseParser.DeserializeToStringAsync(statusResp)
                    : string.Empty;

                // A null body leaves keyValuePairs null, which sets every State to null below. An
                // empty map instead makes every lookup throw, so every server defaults to ok.
                Dictionary<int, string>? keyValuePairs = statuses != null
                    ? ParseServerStatuses(statuses) ?? new Dictionary<int, string>()
                    : null;

                List<string> savedCodes;
                try
                {
                    savedCodes = await ServiceLocator.RequestedCountriesRepository.GetAllAsync(default);
                }
                catch (Exception e)
                {
                    ServiceLocator.Logger.LogError("Failed to load requested countries: " + e.Message);
                    savedCodes = new List<string>();
                }

                // The copy is taken before grouping removes fulfilled codes from savedCodes, so
                // the difference between the two yields the fulfilled codes.
                var requestedCodes = savedCodes.ToList();

                var countryServers = servers.Values
                    .GroupBy(s => s.CountryCode)
                    .Select(g =>
                    {
                        var firstServer = g.FirstOrDefault();
                        var countryNameEn = firstServer?.NameEn?.Split(',').FirstOrDefault()?.Trim();
                        var countryNameRu = firstServer?.NameRu?.Split(',').FirstOrDefault()?.Trim();

                        // The grouping lambda runs once per country when ToList forces it, so
                        // removing and counting happen once. Example: with saved codes DE, FR and
                        // JP, and DE and JP among the loaded countries, savedCodes ends as FR.
                        // deletedCodesCount is then 2, and fulfilledCodes below becomes DE and JP.
                        if (g.Key != null && savedCodes.Remove(g.Key))
                        {
                            deletedCodesCount++;
                            if (!string.IsNullOrWhiteSpace(countryNameRu) && !string.IsNullOrWhiteSpace(countryNameEn))
                            {
                                var language = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null);
                                // Names are listed in Russian only when the language is ru, and in
                                // English otherwise.
                                deletedCountryNames.Add(language == "ru" ? countryNameRu : countryNameEn);
                            }
                        }

                        var countryServer = new CountryServer
                        {
                            CountryCode = g.Key,
                            CountryNameEn = countryNameEn,
                            CountryNameRu = countryNameRu
                        };

                        countryServer.Servers = g.Select(server =>
                        {
                            try
                            {
                                // A KeyNotFoundException for an id missing from the map, or the
                                // exception from a null Id, falls into the catch and marks the
                                // server ok.
                                server.State = keyValuePairs?[server.Id!.Value];
                            }
                            catch
                            {
                                server.State = ServerStateOk;
                            }

                            // Each server gets a back-reference to its group, set on the same
                            // objects that the API map holds.
                            server.CountryServer = countryServer;
                            return server;
                        }).ToList();

                        return countryServer;
                    })
                    .ToList();

                ServiceLocator.Logger.LogInformation($"Loaded {countryServers.Count} country servers");

                // Runs only when at least one requested country appeared. A failure to remove the
                // codes from the repository is logged and does not stop the announcement.
                if (deletedCodesCount > 0)
                {
                    ServiceLocator.Logger.LogInformation($"{deletedCodesCount} servers by request were added.");
                    var fulfilledCodes = requestedCodes.Except(savedCodes).ToList();

                    try
                    {
                        await ServiceLocator.RequestedCountriesRepository.RemoveRangeAsync(fulfilledCodes, default);
                    }
                    catch (Exception e)
                    {
                        ServiceLocator.Logger.LogError("Failed to remove fulfilled requested countries: " + e.Message);
                    }

                    WeakReferenceMessenger.Default.Send(new ServersAddedMessage(deletedCodesCount, deletedCountryNames));
                }

                if (countryServers.Any() && !string.IsNullOrEmpty(code))
                {
                    // Replaces the cached list for this code, which LoadCachedServersAsync reads
                    // when this code is the selected one.
                    await ServiceLocator.ServersRepository.ReplaceForCodeAsync(code, countryServers, default);
                }

                return countryServers;
            }
            catch (AuthenticationException e)
            {
                // Each catch records a first error line specific to the exception type and returns
                // null, so callers receive no exception.
                RegisterTlsError(e.Message);
                ServiceLocator.Logger.LogInformation("TLS Error during loading servers. " + e.Message);
                return null;
            }
            catch (TaskCanceledException e)
            {
                RegisterTimeoutError(e.Message);
                ServiceLocator.Logger.LogInformation("Timeout error(Canceled) during loading servers. " + e.Message);
                return null;
            }
            catch (TimeoutException e)
            {
                RegisterTimeoutError(e.Message);
                ServiceLocator.Logger.LogInformation("Timeout error during loading servers. " + e.Message);
                return null;
            }
            catch (HttpRequestException e)
            {
                // An HttpRequestException wrapping a SocketException gets the socket-specific text
                // rather than the generic connection text.
                if (e.InnerException is SocketException socketException)
                {
                    RegisterSocketError(socketException);
                }
                else
                {
                    RegisterGenericConnectionError(e.Message);
                }

                ServiceLocator.Logger.LogInformation("Http request error during loading servers. " + e.Message);
                return null;
            }
            catch (SocketException e)
            {
                RegisterSocketError(e);
                ServiceLocator.Logger.LogInformation("Socket error during loading servers. " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                RegisterGenericConnectionError(e.Message);
                ServiceLocator.Logger.LogInformation("Error during loading servers. " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Another loader that pulls the list page by page and reports progress through
        /// StatusChangedMessage. It starts at 5 items per page and pauses before every request. An
        /// empty or failed page drops the size to 2, and after that Authorized users retry up to
        /// maxAttempts times with a longer pause. A network exception ends the loop with an error
        /// recorded, and whatever was collected is returned.
        /// </summary>
        private async Task<Dictionary<string, Server>> LoadServersByPagesAsync(string code, IHttpRequestBuilder serversRequestBuilder, AuthState? authState, CancellationToken? cancellationToken)
        {
            const int smallestPerPage = 2;
            const int maxAttempts = 10;

            var servers = new Dictionary<string, Server>();
            bool isWorking = true;
            int perPage = 5;
            int totalPages = 0;
            int totalItems = 0;
            int loadedItemsCount = 0;
            int attemptsCount = 0;
            int delay = 1000;
            string message = "0%";

            // Percentage of collected items against the estimate, forced to 100 on or after the
            // last page and capped at 100. Example: 6 of 15 items on page 2 of 3 gives 40%, shown
            // as 40%. (2 / 3) when the auth state is not Authorized.
            string FormatProgress(int page)
            {
                int percent = totalItems > 0 ? (int)((double)loadedItemsCount / totalItems * 100) : 0;
                if (totalPages > 0 && page >= totalPages)
                {
                    percent = 100;
                }
                percent = Math.Min(percent, 100);

                return authState != AuthState.Authorized && totalPages > 0
                    ? $"{percent}%. ({page} / {totalPages})"
                    : $"{percent}%";
            }

            ServiceLocator.Logger.LogInformation("Start loading servers by pages");
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Info, ProgressStatusType.Progress,
                new List<string> { message }, true, ErrorStatusType.None, true, "", "", "", "", false));

            // -1 marks the count as unknown until the first page reports Pages.
            _expectedServersCount = -1;
            _lastLoadErrorEndpoint = PagedServerListEndpoint;

            while (isWorking)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                // The wait comes before every request, the first included: 1000 ms normally, and
                // 10000 ms after a failed page for Authorized users.
                await Task.Delay(delay, cancellationToken ?? CancellationToken.None);
                cancellationToken?.ThrowIfCancellationRequested();

                int offset = loadedItemsCount;
                // The page is derived from the items already collected, so it still points at the
                // next items after perPage changes. Example: 10 items at 5 per page asks for page
                // 3, while 10 items at 2 per page asks for page 6.
                int apiPage = offset / perPage + 1;
                ServiceLocator.Logger.LogInformation($"Offset: {offset}. Page: {apiPage}");

                HttpResponseMessage serversResp;
                try
                {
                    serversResp = await serversRequestBuilder
                        .Create(null)
                        .Get(string.Format(PagedServerListEndpoint, code, apiPage, perPage))
                        .SendAsync(null);
                }
                catch (AuthenticationException e)
                {
                    RegisterTlsError(e.Message);
                    break;
                }
                catch (TaskCanceledException e)
                {
                    RegisterTimeoutError(e.Message);
                    break;
                }
                catch (TimeoutException e)
                {
                    RegisterTimeoutError(e.Message);
                    break;
                }
                catch (HttpRequestException e)
                {
                    if (e.InnerException is SocketException socketException)
                    {
                        RegisterSocketError(socketException);
                        break;
                    }

                    RegisterGenericConnectionError(e.Message);
                    break;
                }
                catch (SocketException e)
                {
                    RegisterSocketError(e);
                    break;
                }
                catch (Exception e)
                {
                    RegisterGenericConnectionError(e.Message);
                    break;
                }

                ServiceLocator.Logger.LogInformation($"StatusCode during loading servers by pages: {serversResp.StatusCode}");

                if (serversResp.IsSuccessStatusCode)
                {
                    ServerPagination? deserializedServerPagination = null;
                    try
                    {
                        deserializedServerPagination = await ResponseParser.DeserializeAsync<ServerPagination>(serversResp);
                    }
                    catch (Exception ex)
                    {
                        var body = await SafeReadBodyAsStringAsync(serversResp);
                        if (string.IsNullOrWhiteSpace(body))
                        {
                            RegisterEmptyResponseError();
                        }
                        else
                        {
                            RegisterParseError(body);
                        }

                        ServiceLocator.Logger.LogInformation("Parse error during loading servers by pages: " + ex.Message);
                    }

                    if (deserializedServerPagination == null || deserializedServerPagination.Items == null)
                    {
                        var body = await SafeReadBodyAsStringAsync(serversResp);
                        if (string.IsNullOrWhiteSpace(body))
                        {
                            RegisterEmptyResponseError();
                        }
                        else
                        {
                            RegisterParseError(body);
                        }
                    }

                    // A non-empty page resets the retry counter and the pause, since the server is
                    // answering.
                    if (deserializedServerPagination?.Items != null && deserializedServerPagination.Items.Count > 0)
                    {
                        attemptsCount = 0;
                        delay = 1000;

                        int addedCount = 0;
                        // Keys already collected are skipped, so pages that overlap after a size
                        // change are not counted twice.
                        foreach (var server in deserializedServerPagination.Items.Where(server => !servers.ContainsKey(server.Key)))
                        {
                            servers.Add(server.Key, server.Value);
                            addedCount++;
                        }

                        ServiceLocator.Logger.LogInformation($"Loaded {deserializedServerPagination.Items?.Count ?? -1} servers. Added: {addedCount}");
                        loadedItemsCount += addedCount;

                        // Pages is read from the first successful page only. Example: a Pages
                        // value of 3 gives totalItems 15 and _expectedServersCount 15.
                        if (totalPages == 0 && int.TryParse(deserializedServerPagination.Pages, out var pages))
                        {
                            totalPages = pages;
                            totalItems = totalPages * 5;
                            _expectedServersCount = totalItems;
                            ServiceLocator.Logger.LogInformation($"TotalPages: {totalPages}. TotalItems: {totalItems}");
                        }

                        // A short page lowers the expectation by the shortfall: 3 new items at 5
                        // per page takes 15 down to 13.
                        if (addedCount < perPage)
                        {
                            _expectedServersCount -= perPage - addedCount;
                        }

                        message = FormatProgress(apiPage);
                        ServiceLocator.Logger.LogInformation($"{message} - Loaded {loadedItemsCount}/{totalItems} items (Page {apiPage}, {perPage} per page)");

                        // Stops on a page with no new items, when the estimate is reached, or at
                        // the last page. If Pages never parsed, totalPages stays 0 and the first
                        // page already ends the loop.
                        if (addedCount == 0 || loadedItemsCount >= totalItems || apiPage >= totalPages)
                        {
                            isWorking = false;
                        }
                    }
                    else if (perPage != smallestPerPage)
                    {
                        // An empty or unparsable page first leads to one drop to the smallest
                        // size, with the counters reset for it.
                        ServiceLocator.Logger.LogInformation($"Try to load with smaller perPage size. {smallestPerPage}");
                        attemptsCount = 0;
                        delay = 1000;
                        perPage = smallestPerPage;

                        if (totalItems > 0)
                        {
                            // Pages are recomputed for the new size, rounding up: 15 items at 2
                            // per page gives 8.
                            totalPages = (totalItems + perPage - 1) / perPage;
                            ServiceLocator.Logger.LogInformation($"TotalPages: {totalPages}");
                        }

                        message = FormatProgress(apiPage);
                        ServiceLocator.Logger.LogInformation($"{message} - Retrying with {perPage} per page, loaded {loadedItemsCount}/{totalItems} items");
                    }
                    else if (authState == AuthState.Authorized && attemptsCount < maxAttempts)
                    {
                        // Authorized users retry the same page up to maxAttempts times with the
                        // longer pause; other users stop at the branch below.
                        ServiceLocator.Logger.LogInformation($"Attempts: {attemptsCount}/{maxAttempts}. Loaded {loadedItemsCount}/{totalItems} items (Page {apiPage}, {perPage} per page)");
                        attemptsCount++;
                        delay = 10000;
                    }
                    else
                    {
                        ServiceLocator.Logger.LogInformation("Already using the smallest page size and still failing");
                        isWorking = false;
                    }
                }
                else
                {
                    if (perPage != smallestPerPage)
                    {
                        ServiceLocator.Logger.LogInformation($"Try to load with smaller perPage size. {smallestPerPage}");
                        attemptsCount = 0;
                        delay = 1000;
                        perPage = smallestPerPage;

                        if (totalItems > 0)
                        {
                            totalPages = (totalItems + perPage - 1) / perPage;
                            ServiceLocator.Logger.LogInformation($"TotalPages: {totalPages}");
                        }

                        message = FormatProgress(apiPage);
                        ServiceLocator.Logger.LogInformation($"{message} - Request failed, retrying with {perPage} per page");
                        // Skips the progress message at the end of the loop and retries with the
                        // smaller size after the usual pause.
                        continue;
                    }

                    if (authState == AuthState.Authorized && attemptsCount < maxAttempts)
                    {
                        var body = await SafeReadBodyAsStringAsync(serversResp);
                        RegisterHttpError(serversResp, body);
                        ServiceLocator.Logger.LogInformation($"Attempts: {attemptsCount}/{maxAttempts}. Loaded {loadedItemsCount}/{totalItems} items (Page {apiPage}, {perPage} per page)");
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

                // Progress text plus the retry counter, sent after each handled page;
                // OnStatusChanged logs the first entry.
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Info, ProgressStatusType.Progress,
                    new List<string> { message, $"{attemptsCount}/{maxAttempts}" }, true, ErrorStatusType.None, true, "", "", "", "", false));
            }

            cancellationToken?.ThrowIfCancellationRequested();
            ServiceLocator.Logger.LogInformation($"Loading completed. Total servers loaded: {servers.Count}");
            return servers;
        }

        /// <summary>
        /// Reads the cached list for the code in the SelectedCode setting, not the code from the
        /// auth service. Without a code it returns an empty list rather than null.
        /// </summary>
        private async Task<List<CountryServer>> LoadCachedServersAsync()
        {
            var selectedCode = SettingsProvider.Instance.GetSetting<string>("SelectedCode", null);
            if (string.IsNullOrEmpty(selectedCode))
            {
                return new List<CountryServer>();
            }

            return await ServiceLocator.ServersRepository.GetByCodeAsync(selectedCode, default);
        }

        /// <summary>
        /// Shows the cached list without calling the API or taking the loading semaphore, and marks
        /// it fully loaded. An empty cache leaves everything unchanged and sends nothing, and
        /// errors are only logged.
        /// </summary>
        public async Task InitializeFromCacheAsync()
        {
            try
            {
                var cachedServers = await LoadCachedServersAsync();
                if (cachedServers != null && cachedServers.Any())
                {
                    lock (_serversSourceLock)
                    {
                        ServersSource.Clear();
                        ServersSource.AddRange(cachedServers);
                    }

                    UpdateSupportedServers();
                    RefreshOptimalServer();
                    IsFullyLoaded = true;
                    WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(true, ServersSource, SupportedServers, false));
                }
            }
            catch (Exception e)
            {
                ServiceLocator.Logger.LogError("InitializeFromCacheAsync failed: " + e.Message);
            }
        }

        internal static bool IsServerSupported(Server server, VpnProtocol protocol, bool chameleon2Required, IReadOnlySet<int> xrayConfigServerIds)
        {
            if (protocol == VpnProtocol.Auto)
            {
                return true;
            }

            Service? service = null;
            if (server.Services?.TryGetValue(protocol.ToString().ToLower(), out service) != true || service == null)
            {
                return false;
            }

            switch (protocol)
            {
                case VpnProtocol.OpenVPN:
                    return !chameleon2Required
                           || (!string.IsNullOrEmpty(service.Obfuscation?.Key) && (service.Obfuscation?.Port ?? -1) != -1);
                case VpnProtocol.WireGuard:
                case VpnProtocol.AmneziaWG:
                case VpnProtocol.Ikev2:
                    return !string.IsNullOrWhiteSpace(service.Ip);
                case VpnProtocol.XRay:
                    return server.Id.HasValue && xrayConfigServerIds.Contains(server.Id.Value);
                default:
                    return true;
            }
        }

        private void UpdateSupportedServers()
        {
            ServiceLocator.Logger.LogInformation("Start to updating supported servers");

            var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", 0);
            bool chameleon2Required = ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.Chameleon2);
            var xrayConfigServerIds = ProviderLocator.XrayProvider.GetUsableConfigServerIds();

            List<CountryServer> countryServers;
            // Snapshot taken under the lock, so the filter works on a stable list while a load may
            // replace ServersSource.
            lock (_serversSourceLock)
            {
                countryServers = ServersSource.ToList();
            }

            var supportedServers = new List<CountryServer>();
            foreach (var countryServer in countryServers)
            {
                countryServer.AvailableServers = countryServer.Servers?
                    .Where(server => IsServerSupported(server, protocol, chameleon2Required, xrayConfigServerIds))
                    .ToList() ?? new List<Server>();

                if (countryServer.AvailableServers.Count > 0)
                {
                    supportedServers.Add(countryServer);
                }
            }

            SupportedServers.Clear();
            SupportedServers.AddRange(supportedServers);

            ServiceLocator.Logger.LogInformation($"Filtered {SupportedServers.Count} countries, {SupportedServers.Sum(cs => cs.AvailableServers.Count)} servers (protocol={protocol})");
        }

        /// <summary>
        /// Ids in list order, so a reordering alone counts as a change in
        /// UpdateSupportedServersAndNotify.
        /// </summary>
        private List<int?> GetAvailableServerIds()
        {
            return SupportedServers
                .SelectMany(cs => cs.AvailableServers)
                .Select(server => server.Id)
                .ToList();
        }

        /// <summary>
        /// Refilters, and broadcasts only for Authorized users and only when the ordered usable ids
        /// changed. The message carries a list copy, so a later Clear and AddRange on
        /// SupportedServers does not alter what receivers hold.
        /// </summary>
        private void UpdateSupportedServersAndNotify(string reason)
        {
            if (ServiceLocator.AuthService.State != AuthState.Authorized)
            {
                return;
            }

            var previousServerIds = GetAvailableServerIds();
            UpdateSupportedServers();

            if (previousServerIds.SequenceEqual(GetAvailableServerIds()))
            {
                return;
            }

            WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(IsFullyLoaded, ServersSource, SupportedServers.ToList(), false));
            ServiceLocator.Logger.LogInformation($"{reason}. New servers sent to UI. Count: {SupportedServers.Count}");
        }

        /// <summary>
        /// A protocol change, or any key starting with Obf, can change which servers are usable, so
        /// for Authorized users it starts a debounced refilter.
        /// </summary>
        private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
        {
            if (ServiceLocator.AuthService.State == AuthState.Authorized
                && (message.Key.Equals("Protocol", StringComparison.OrdinalIgnoreCase)
                    || message.Key.StartsWith("Obf", StringComparison.OrdinalIgnoreCase)))
            {
                _updateSupportedServersDebouncer.Debounce(() => UpdateSupportedServersAndNotify("Protocol/Obf changed"), null, default);
            }
        }

        /// <summary>
        /// Logs the first text of each progress status, including the ones LoadServersByPagesAsync
        /// sends.
        /// </summary>
        private void OnStatusChanged(object recipient, StatusChangedMessage message)
        {
            if (message.ProgressStatusType == ProgressStatusType.Progress)
            {
                var firstMessage = message.Messages.FirstOrDefault();
                if (firstMessage != null)
                {
                    ServiceLocator.Logger.LogInformation(firstMessage);
                }
            }
        }

        /// <summary>
        /// The messenger handler returns void, so this is async void. The flag makes overlapping
        /// network-available events return at once instead of queueing, and the finally resets it
        /// even when the refresh throws.
        /// </summary>
        private async void OnNetworkChanged(object recipient, NetworkAvailabilityChangedMessage message)
        {
            if (ServiceLocator.AuthService.State == AuthState.Authorized && message.NetworkStatus == NetworkStatus.Available)
            {
                if (Interlocked.CompareExchange(ref _networkChangedInFlight, 1, 0) != 0)
                {
                    return;
                }

                try
                {
                    await RefreshServersAsync();
                }
                finally
                {
                    Interlocked.Exchange(ref _networkChangedInFlight, 0);
                }
            }
        }

        /// <summary>
        /// Clears the servers when the new state forbids them; a change that arrives while a clear
        /// is running is ignored.
        /// </summary>
        private async void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            if (Interlocked.CompareExchange(ref _authStateChangedInFlight, 1, 0) != 0)
            {
                return;
            }

            try
            {
                await ClearServers(message.CurrentState);
            }
            finally
            {
                Interlocked.Exchange(ref _authStateChangedInFlight, 0);
            }
        }

        private void ClearLastLoadError()
        {
            _lastLoadErrorFirstLine = null;
            _lastLoadErrorSecondLine = null;
            _lastLoadErrorEndpoint = null;
        }

        /// <summary>
        /// The first line is the localized prefix followed by the status code and reason, such as
        /// the prefix then 503 Service Unavailable, or the builder's fallback when the resource is
        /// missing. The second line summarizes the body.
        /// </summary>
        private void RegisterHttpError(HttpResponseMessage response, string body)
        {
            var parts = NetworkErrorMessageBuilder.BuildHttpErrorParts((int)response.StatusCode, response.ReasonPhrase);
            var prefix = Application.Current.TryFindResource(parts.ResourceKey)?.ToString();
            _lastLoadErrorFirstLine = prefix == null
                ? parts.Fallback
                : $"{prefix} {(int)response.StatusCode} {response.ReasonPhrase}".Trim();
            _lastLoadErrorSecondLine = BuildServerReplySecondLine(body);
        }

        private void RegisterParseError(string body)
        {
            _lastLoadErrorFirstLine = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString()
                                      ?? "Can't parse server response";
            _lastLoadErrorSecondLine = BuildServerReplySecondLine(body);
        }

        private void RegisterTlsError(string message)
        {
            var parts = NetworkErrorMessageBuilder.BuildTlsErrorParts(message);
            var prefix = Application.Current.TryFindResource(parts.ResourceKey)?.ToString();
            // The prefix is joined directly to the exception message, and the second line is left
            // as it is.
            _lastLoadErrorFirstLine = prefix != null ? prefix + message : parts.Fallback;
        }

        private void RegisterTimeoutError(string message)
        {
            var parts = NetworkErrorMessageBuilder.BuildTimeoutErrorParts();
            _lastLoadErrorFirstLine = Application.Current.TryFindResource(parts.ResourceKey)?.ToString() ?? parts.Fallback;
        }

        private void RegisterSocketError(SocketException ex)
        {
            var parts = NetworkErrorMessageBuilder.BuildSocketErrorParts(ex.SocketErrorCode, ex.Message);
            var prefix = Application.Current.TryFindResource(parts.ResourceKey)?.ToString();

            // For ConnectionReset, HostNotFound and TryAgain the prefix replaces the exception
            // text; for other codes the text is appended to the prefix.
            _lastLoadErrorFirstLine = ex.SocketErrorCode is SocketError.ConnectionReset or SocketError.HostNotFound or SocketError.TryAgain
                ? prefix ?? ex.Message
                : (prefix ?? "Can't connect to API server: ") + ex.Message;
        }

        private void RegisterGenericConnectionError(string message)
        {
            var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString()
                         ?? "Can't connect to API server: ";
            _lastLoadErrorFirstLine = prefix + message;
        }

        private void RegisterEmptyResponseError()
        {
            _lastLoadErrorFirstLine = Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString()
                                      ?? "Server returned empty reply";
            _lastLoadErrorSecondLine = null;
        }

        /// <summary>
        /// Shows the recorded error once as an error status, then clears it. Nothing is sent when
        /// no first line was recorded or when updates run in the background, and in those cases the
        /// error stays stored until the next load clears it.
        /// </summary>
        private void DispatchLastLoadError()
        {
            if (string.IsNullOrWhiteSpace(_lastLoadErrorFirstLine))
            {
                return;
            }

            if (SettingsProvider.Instance.GetSetting<bool>("ServerUpdatedInBackground", false))
            {
                return;
            }

            var title = Application.Current.TryFindResource("FailedDownloadServerListString")?.ToString()
                        ?? "Server list update failed";
            var messages = new List<string> { title, _lastLoadErrorFirstLine };

            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                messages, false, ErrorStatusType.None, true,
                ApiEndpointFriendlyNames.GetFriendlyName(_lastLoadErrorEndpoint), "", "",
                _lastLoadErrorSecondLine ?? string.Empty, false));

            ClearLastLoadError();
        }

        /// <summary>
        /// Summarizes a reply body for the second error line. An HTML title wins, trimmed and cut
        /// to 200 characters, so a body containing &lt;title&gt; Bad Gateway &lt;/title&gt; gives
        /// Bad Gateway. Otherwise the first non-empty line, cut to 100 characters, follows the
        /// server-reply label. A blank body gives the empty-reply text.
        /// </summary>
        private string BuildServerReplySecondLine(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString()
                       ?? "Server returned empty reply";
            }

            try
            {
                var match = Regex.Match(body, "<title\\s*>\\s*(.*?)\\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match.Success)
                {
                    var title = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrEmpty(title))
                    {
                        return title.Length > 200 ? title.Substring(0, 200) : title;
                    }
                }
            }
            catch
            {
            }

            var firstLine = body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
                            ?? body.Trim();
            if (firstLine.Length > 100)
            {
                firstLine = firstLine.Substring(0, 100);
            }

            return (Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply") + ": " + firstLine;
        }

        /// <summary>
        /// Returns an empty string instead of throwing, so the error handlers can always build a
        /// message from the body.
        /// </summary>
        private async Task<string> SafeReadBodyAsStringAsync(HttpResponseMessage response)
        {
            try
            {
                return await ResponseParser.DeserializeToStringAsync(response) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// After each load announcement, this replaces CurrentServer with the object of the same id
        /// from the new ServersSource, so it reflects fresh state. A null server, a null or
        /// negative id, or an id that is no longer loaded keeps the old reference.
        /// </summary>
        private void OnServersLoaded(object recipient, ServersLoadedMessage message)
        {
            var currentServer = CurrentServer;
            if (currentServer?.Id is >= 0)
            {
                var refreshedServer = ServersSource
                    .SelectMany(s => s.Servers)
                    .FirstOrDefault(s => s.Id == CurrentServer!.Id);

                if (refreshedServer != null)
                {
                    CurrentServer = refreshedServer;
                }
            }
        }
    }
}

/*
 * Builds HttpClient instances whose SocketsHttpHandler objects belong to a process-wide pool
 * generation, so connections opened before a network or VPN change stop being used once the
 * generation advances. Shared clients draw handlers from a small keyed dictionary (CreateClient,
 * AcquireClientAsync). Proxy-specific clients get a private handler that is rebuilt on each new
 * generation (CreateClientWithProxy). Both kinds send through CurrentGenerationHandler, which
 * fetches the current invoker on every request. StartNewPoolGeneration runs after coalesced
 * network address changes or when a caller asks for it; it empties the pool and disposes the
 * retired handlers only after a long delay. Handlers built by CreateHandler open sockets through
 * ConnectAsync, which resolves names with AppDnsResolver and tries each address in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using beltetro.ellaLin.Core.Helpers;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Models.Enums;
using HttpProxyType = beltetro.ellaLin.Models.Enums.ProxyType;

namespace beltetro.ellaLin.Core.Services
{
    public static class AppHttpClientFactory
    {
        /// <summary>
        /// Eviction removes only unpinned entries. If every entry is pinned, the eviction loop
        /// stops and the pool grows past this bound.
        /// </summary>
        private const int MaxPooledHandlers = 8;
        /// <summary>
        /// CreateClient uses this as the whole pool key. AcquireClientAsync appends redirect and
        /// decompression suffixes to it, so the two paths never share an entry.
        /// </summary>
        private const string SystemDefaultProxyKey = "system-default";
        private const string DirectKey = "direct";

        private static readonly TimeSpan DefaultClientTimeout = TimeSpan.FromSeconds(100);
        /// <summary>
        /// Limits how long one connection is reused even within a generation, so endpoint changes
        /// are picked up after at most two minutes.
        /// </summary>
        private static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Applied to every address except the last, which is bounded only by the caller's
        /// cancellation.
        /// </summary>
        private static readonly TimeSpan PerAddressConnectTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A request that already obtained an old invoker keeps using it, so retired handlers stay
        /// alive this long before disposal.
        /// </summary>
        private static readonly TimeSpan RetiredHandlerDisposeDelay = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Address-change events arriving within this window produce a single generation bump.
        /// </summary>
        private static readonly TimeSpan AddressChangeCoalesceDelay = TimeSpan.FromSeconds(2);

        private static readonly object PoolLock = new();
        private static readonly Dictionary<string, PooledHandler> Pool = new(StringComparer.Ordinal);
        /// <summary>
        /// A 0/1 flag. While it is 1, further address-change events are ignored because a bump is
        /// already scheduled.
        /// </summary>
        private static int _isAddressChangeGenerationPending;
        /// <summary>
        /// Increments only inside StartNewPoolGeneration. GenerationalHandlers compares against it
        /// to detect stale handlers.
        /// </summary>
        private static long _poolGeneration;
        /// <summary>
        /// A 0/1 flag that makes EnsureSubscribed run its subscription at most once.
        /// </summary>
        private static int _isSubscribed;

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms.
        /// </summary>
        internal static long CurrentPoolGeneration => Interlocked.Read(ref _poolGeneration);

        /// <summary>
        /// Disposing the returned client disposes only its wrapper, never the shared pinned handler
        /// behind the system-default key.
        /// </summary>
        public static HttpClient CreateClient(TimeSpan? timeout = null)
        {
            return CreatePooledClient(
                SystemDefaultProxyKey,
                CreateSystemDefaultPooledHandler,
                timeout ?? DefaultClientTimeout);
        }

        /// <summary>
        /// The proxy is handed over to the client. It is released through
        /// GenerationalHandlers.Dispose when the client is disposed, not when a generation changes.
        /// </summary>
        public static HttpClient CreateClientWithProxy(IWebProxy proxy, TimeSpan? timeout = null)
        {
            return CreateGenerationalClient(
                () => CreateHandler(
                    useProxy: true,
                    proxy: proxy,
                    allowAutoRedirect: true,
                    maxAutomaticRedirections: 50,
                    automaticDecompression: DecompressionMethods.None,
                    cookies: null,
                    clientCertificates: Array.Empty<X509Certificate>()),
                proxy,
                timeout ?? DefaultClientTimeout);
        }

        internal static void EnsureSubscribed()
        {
            // The flag is set before subscribing, so a subscription that throws is logged once and
            // never retried.
            if (Interlocked.Exchange(ref _isSubscribed, 1) == 1)
                return;

            try
            {
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            }
            catch (Exception ex)
            {
                LogError("HTTP: could not subscribe to network address changes: " + ex.Message);
            }
        }

        /// <summary>
        /// Only Stopped and Connected count as boundaries. Intermediate VPN states return false.
        /// </summary>
        internal static bool IsPoolGenerationBoundary(VpnManager.Abstracts.Entities.VpnState state)
            => state == VpnManager.Abstracts.Entities.VpnState.Stopped
                || state == VpnManager.Abstracts.Entities.VpnState.Connected;

        /// <summary>
        /// Incrementing the counter and clearing the pool under the same lock means no handler from
        /// the old generation can remain in the pool. Pinned handlers are retired too. Example:
        /// generation 3 with two pooled handlers returns 4 and logs that 2 handlers were retired.
        /// When the pool is empty, nothing is logged.
        /// </summary>
        internal static long StartNewPoolGeneration(string reason)
        {
            List<PooledHandler> retired;
            long generation;

            lock (PoolLock)
            {
                generation = Interlocked.Increment(ref _poolGeneration);
                retired = Pool.Values.ToList();
                Pool.Clear();
            }

            // Disposal is scheduled outside the lock and delayed, so requests already running on
            // these handlers can complete.
            foreach (PooledHandler pooled in retired)
                _ = DisposeLaterAsync(pooled);

            if (retired.Count > 0)
                LogInformation($"HTTP: connection pool generation {generation} ({reason}); {retired.Count} handler(s) retired.");
            return generation;
        }

        /// <summary>
        /// The key is looked up again on each send. After a generation clear, the next request
        /// rebuilds the handler through the factory, and the client object itself never changes.
        /// </summary>
        internal static HttpClient CreatePooledClient(
            string key,
            Func<PooledHandler> factory,
            TimeSpan timeout)
        {
            EnsureSubscribed();
            var messageHandler = new CurrentGenerationHandler(
                () => GetPooledHandler(key, factory).Invoker,
                onDispose: null);
            return new HttpClient(messageHandler, disposeHandler: true)
            {
                Timeout = timeout
            };
        }

        /// <summary>
        /// Unlike pooled clients, each client built here owns its own handlers and the given proxy,
        /// and frees both when it is disposed.
        /// </summary>
        internal static HttpClient CreateGenerationalClient(
            Func<HttpMessageHandler> factory,
            IWebProxy ownedProxy,
            TimeSpan timeout)
        {
            EnsureSubscribed();
            var generational = new GenerationalHandlers(factory, ownedProxy);
            var messageHandler = new CurrentGenerationHandler(
                generational.GetCurrent,
                generational.Dispose);
            return new HttpClient(messageHandler, disposeHandler: true)
            {
                Timeout = timeout
            };
        }

        /// <summary>
        /// The HttpToSocks5Proxy type has its internal server stopped instead of being disposed. A
        /// null proxy matches neither check and is ignored. Exceptions are swallowed.
        /// </summary>
        internal static void DisposeProxy(IWebProxy proxy)
        {
            try
            {
                if (proxy is MihaZupan.HttpToSocks5Proxy socksProxy)
                {
                    socksProxy.StopInternalServer();
                    return;
                }

                if (proxy is IDisposable disposable)
                    disposable.Dispose();
            }
            catch (Exception)
            {
                // Proxy cleanup is best-effort.
            }
        }

        public static async Task<string?> ResolveSocksProxyHostAsync(
            string? host,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(host) || IPAddress.TryParse(host.Trim(), out _))
                return host;

            IReadOnlyList<IPAddress> addresses = await AppDnsResolver
                .ResolveAsync(host, cancellationToken)
                .ConfigureAwait(false);
            return addresses.FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork)
                ?.ToString()
                ?? addresses.FirstOrDefault()?.ToString()
                ?? host;
        }

        /// <summary>
        /// Turns HttpClientHandler settings into a HandlerRequest. Certificates from the handler
        /// are copied only in Manual mode, and the extra certificate is appended after them. An
        /// empty cookie container is treated as no container, which keeps the request eligible for
        /// a pooled handler.
        /// </summary>
        internal static HandlerRequest DescribeHandler(
            HttpClientHandler options,
            X509Certificate2? clientCertificate)
        {
            var certificates = new List<X509Certificate>();
            if (options.ClientCertificateOptions == ClientCertificateOption.Manual)
                certificates.AddRange(options.ClientCertificates.Cast<X509Certificate>());
            if (clientCertificate != null)
                certificates.Add(clientCertificate);

            var cookies = options.UseCookies && options.CookieContainer.Count > 0
                ? options.CookieContainer
                : null;
            return new HandlerRequest(
                SelectProxy(options.UseProxy, options.Proxy),
                options.AllowAutoRedirect,
                options.MaxAutomaticRedirections,
                options.AutomaticDecompression,
                cookies,
                certificates);
        }

        /// <summary>
        /// Picks between a private client and a shared pooled one. A private client is needed when
        /// the proxy has no pool key, or when cookies, client certificates or a response size cap
        /// are requested, because those cannot be shared. The returned RequestClient must be
        /// released by the caller; Release does nothing for pooled clients.
        /// </summary>
        internal static async Task<RequestClient> AcquireClientAsync(
            HandlerRequest request,
            int? maxResponseBytes,
            CancellationToken cancellationToken)
        {
            EnsureSubscribed();
            ProxyChoice choice = request.Proxy;
            string? poolKey = choice.Key;
            Func<IWebProxy?> proxyFactory = () => choice.Proxy;
            bool ownsProxy = false;
            if (choice.Kind == ProxyKind.AppSettings && choice.AppSettings != null)
            {
                AppProxySettings app = choice.AppSettings;
                // A SOCKS5 proxy host is resolved first so the pool key carries the resolved
                // address. A DNS change for the proxy host then produces a new pool entry.
                string? proxyHost = app.Type == HttpProxyType.Socks5
                    ? await ResolveSocksProxyHostAsync(app.Host, cancellationToken).ConfigureAwait(false)
                    : app.Host;
                poolKey = choice.Key + "|" + proxyHost;
                // A proxy created from app settings belongs to the handler and is freed with it.
                ownsProxy = true;
                proxyFactory = () => ProviderLocator.ProxyProvider.CreateProxy(
                    app.Type,
                    proxyHost,
                    app.Port,
                    app.AuthenticationEnabled,
                    app.UserName,
                    app.Password);
            }
            bool useProxy = choice.Kind != ProxyKind.Direct;
            // Every condition here needs handler state that pooled users must not share, so a
            // fresh handler is built.
            if (poolKey == null || request.Cookies != null || request.ClientCertificates.Count > 0 || maxResponseBytes != null)
            {
                (SocketsHttpHandler handler, IWebProxy? ownedProxy) = CreateOwnedHandler();
                var client = new HttpClient(handler, disposeHandler: true)
                {
                    Timeout = Timeout.InfiniteTimeSpan
                };
                if (maxResponseBytes is { } maxBytes)
                    client.MaxResponseContentBufferSize = maxBytes;
                return new RequestClient(client, true, ownedProxy);
            }
            // Handlers differ by redirect and decompression settings, so both are part of the key.
            // Example: a direct request with redirects on, a limit of 50, and GZip|Deflate gives
            // "direct|redirect=True:50|decompression=3".
            string key = $"{poolKey}|redirect={request.AllowAutoRedirect}:{request.MaxAutomaticRedirections}|decompression={(int)request.AutomaticDecompression}";
            // The pooled HttpClient also has an infinite timeout and is shared, so it is marked as
            // not owned.
            return new RequestClient(GetPooledHandler(key, CreatePooledHandler).Client, false);

            (SocketsHttpHandler Handler, IWebProxy? OwnedProxy) CreateOwnedHandler()
            {
                // The factory runs once per handler built. For app settings, this creates a new
                // proxy instance each time.
                IWebProxy? effectiveProxy = useProxy ? proxyFactory() : null;
                SocketsHttpHandler handler = CreateHandler(
                    useProxy,
                    effectiveProxy,
                    request.AllowAutoRedirect,
                    request.MaxAutomaticRedirections,
                    request.AutomaticDecompression,
                    request.Cookies,
                    request.ClientCertificates);
                // Only proxies created here are returned for disposal. Caller-supplied or system
                // proxies are left alone.
                return (handler, ownsProxy ? effectiveProxy : null);
            }

            PooledHandler CreatePooledHandler()
            {
                (SocketsHttpHandler handler, IWebProxy? ownedProxy) = CreateOwnedHandler();
                return new PooledHandler(handler, isPinned: false, ownedProxy);
            }
        }

        /// <summary>
        /// Cookies are enabled only when a container is supplied, so a handler without one keeps no
        /// cookie state. With useProxy true and a null proxy, SocketsHttpHandler falls back to the
        /// default system proxy.
        /// </summary>
        internal static SocketsHttpHandler CreateHandler(
            bool useProxy,
            IWebProxy? proxy,
            bool allowAutoRedirect,
            int maxAutomaticRedirections,
            DecompressionMethods automaticDecompression,
            CookieContainer? cookies,
            IReadOnlyList<X509Certificate> clientCertificates)
        {
            var handler = new SocketsHttpHandler
            {
                UseProxy = useProxy,
                Proxy = useProxy ? proxy : null,
                AllowAutoRedirect = allowAutoRedirect,
                MaxAutomaticRedirections = maxAutomaticRedirections,
                AutomaticDecompression = automaticDecompression,
                UseCookies = cookies != null,
                PooledConnectionLifetime = PooledConnectionLifetime,
                PooledConnectionIdleTimeout = PooledConnectionIdleTimeout,
                ConnectCallback = ConnectAsync
            };

            if (cookies != null)
                handler.CookieContainer = cookies;

            if (clientCertificates.Count > 0)
                handler.SslOptions.ClientCertificates = new X509CertificateCollection(clientCertificates.ToArray());

            return handler;
        }

        /// <summary>
        /// Used as the ConnectCallback of handlers from CreateHandler. An empty DNS result is
        /// reported as HostNotFound before any socket is created.
        /// </summary>
        internal static async ValueTask<Stream> ConnectAsync(
            SocketsHttpConnectionContext context,
            CancellationToken cancellationToken)
        {
            IReadOnlyList<IPAddress> addresses = await AppDnsResolver
                .ResolveAsync(context.DnsEndPoint.Host, cancellationToken)
                .ConfigureAwait(false);
            if (addresses.Count == 0)
                throw new SocketException((int)SocketError.HostNotFound);

            return await ConnectToFirstReachableAsync(
                    addresses,
                    context.DnsEndPoint.Port,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Tries addresses strictly in order. Example: for three addresses, the first two get 5
        /// seconds each and the third waits until the caller cancels. Caller cancellation is
        /// rethrown at once; a per-address timeout is recorded as TimedOut, and the loop moves on.
        /// </summary>
        private static async Task<Stream> ConnectToFirstReachableAsync(
            IReadOnlyList<IPAddress> addresses,
            int port,
            CancellationToken cancellationToken)
        {
            Exception? lastError = null;
            for (int index = 0; index < addresses.Count; index++)
            {
                bool isLast = index == addresses.Count - 1;
                var socket = new Socket(
                    addresses[index].AddressFamily,
                    SocketType.Stream,
                    ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                using var attempt = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken);
                try
                {
                    if (!isLast)
                        attempt.CancelAfter(PerAddressConnectTimeout);

                    await socket
                        .ConnectAsync(new IPEndPoint(addresses[index], port), attempt.Token)
                        .ConfigureAwait(false);
                    // On success, the NetworkStream takes ownership of the socket. Each failed
                    // attempt disposes its own socket.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    socket.Dispose();
                    throw;
                }
                catch (OperationCanceledException)
                {
                    socket.Dispose();
                    lastError = new SocketException((int)SocketError.TimedOut);
                }
                catch (Exception ex)
                {
                    socket.Dispose();
                    lastError = ex;
                }
            }

            // Rethrows the last failure with its original stack trace. HostNotFound is used only
            // when the list is empty.
            ExceptionDispatchInfo.Throw(
                lastError ?? new SocketException((int)SocketError.HostNotFound));
            // Never reached, because the throw above always throws.
            return Stream.Null;
        }

        /// <summary>
        /// Order of precedence. If the caller wants no proxy and XrayProvider is inactive, the
        /// result is direct. Next come valid app proxy settings, and when the app setting is off,
        /// the caller's proxy. After that comes the system proxy from the provider, then the
        /// caller's proxy when the caller asked for one. The last resort is the system default or
        /// direct. If app proxying is enabled but its settings are invalid, the choice falls
        /// through to the system proxy.
        /// </summary>
        private static ProxyChoice SelectProxy(
            bool callerUseProxy,
            IWebProxy? callerProxy)
        {
            if (!callerUseProxy && !ProviderLocator.XrayProvider.IsActive)
                return new ProxyChoice(ProxyKind.Direct, null, DirectKey, null);

            if (SettingsProvider.Instance.GetSetting("ProxyEnabled", false))
            {
                AppProxySettings? appSettings = ReadAppProxySettings();
                if (appSettings != null)
                    return new ProxyChoice(ProxyKind.AppSettings, null, appSettings.Key, appSettings);
            }
            else if (callerProxy != null)
            {
                return DescribeExplicitProxy(callerProxy);
            }

            IWebProxy? systemProxy = ProviderLocator.ProxyProvider.CreateSystemProxy();
            if (systemProxy != null)
                return DescribeExplicitProxy(systemProxy);

            if (callerProxy != null && callerUseProxy)
                return DescribeExplicitProxy(callerProxy);

            return callerUseProxy
                ? new ProxyChoice(ProxyKind.SystemDefault, null, SystemDefaultProxyKey, null)
                : new ProxyChoice(ProxyKind.Direct, null, DirectKey, null);
        }

        /// <summary>
        /// Returns null when the host is blank, the port is not an integer from 0 to 65535, the
        /// type is neither SOCKS4 nor SOCKS5, or authentication is on with a blank user name or
        /// password. The type defaults to SOCKS4.
        /// </summary>
        private static AppProxySettings? ReadAppProxySettings()
        {
            SettingsProvider settings = SettingsProvider.Instance;
            string host = settings.GetSetting("ProxyHost", string.Empty);
            bool authenticationEnabled = settings.GetSetting("ProxyAuthenticationEnabled", false);
            string userName = settings.GetSetting("ProxyAuthenticationUsername", string.Empty);
            string password = settings.GetSetting("ProxyAuthenticationPassword", string.Empty);
            string port = settings.GetSetting("ProxyPort", string.Empty);
            HttpProxyType type = (HttpProxyType)settings.GetSetting<byte>("ProxyType", (byte)HttpProxyType.Socks4);
            if (string.IsNullOrWhiteSpace(host) || !ushort.TryParse(port, out ushort parsedPort)
                || type is not (HttpProxyType.Socks4 or HttpProxyType.Socks5))
                return null;
            if (authenticationEnabled
                && (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password)))
                return null;
            return new AppProxySettings(type, host, parsedPort, authenticationEnabled, userName, password);
        }

        private static ProxyChoice DescribeExplicitProxy(IWebProxy proxy)
        {
            if (proxy is WebProxy webProxy
                && webProxy.Credentials == null
                && !webProxy.UseDefaultCredentials)
            {
                string key = $"proxy|{webProxy.Address}|{webProxy.BypassProxyOnLocal}|{string.Join(";", webProxy.BypassList)}";
                return new ProxyChoice(ProxyKind.Explicit, proxy, key, null);
            }
            return new ProxyChoice(ProxyKind.Explicit, proxy, null, null);
        }

        /// <summary>
        /// Pinned so size-based eviction skips it. A new generation still retires it.
        /// </summary>
        private static PooledHandler CreateSystemDefaultPooledHandler()
        {
            return new PooledHandler(
                CreateHandler(
                    useProxy: true,
                    proxy: null,
                    allowAutoRedirect: true,
                    maxAutomaticRedirections: 50,
                    automaticDecompression: DecompressionMethods.None,
                    cookies: null,
                    clientCertificates: Array.Empty<X509Certificate>()),
                isPinned: true,
                ownedProxy: null);
        }

        /// <summary>
        /// Lookup, eviction and insertion happen under one lock, and the factory also runs inside
        /// it, so each key gets exactly one handler per generation. The entry evicted is the first
        /// unpinned one in dictionary enumeration order.
        /// </summary>
        internal static PooledHandler GetPooledHandler(
            string key,
            Func<PooledHandler> factory)
        {
            lock (PoolLock)
            {
                if (Pool.TryGetValue(key, out var existing))
                    return existing;

                while (Pool.Count >= MaxPooledHandlers)
                {
                    string? victim = Pool.Where(pair => !pair.Value.IsPinned)
                        .Select(pair => pair.Key).FirstOrDefault();
                    if (victim == null)
                        break;

                    PooledHandler retired = Pool[victim];
                    Pool.Remove(victim);
                    _ = DisposeLaterAsync(retired);
                }

                PooledHandler pooled = factory();
                Pool[key] = pooled;
                return pooled;
            }
        }

        /// <summary>
        /// Exceptions are swallowed. PooledHandler.Dispose is idempotent, so a handler retired
        /// twice is disposed once.
        /// </summary>
        private static async Task DisposeLaterAsync(PooledHandler pooled)
        {
            try
            {
                await Task.Delay(RetiredHandlerDisposeDelay).ConfigureAwait(false);
                pooled.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private static void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // Only the first event in a burst schedules work. Events during the delay return
            // immediately.
            if (Interlocked.Exchange(ref _isAddressChangeGenerationPending, 1) == 1)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(AddressChangeCoalesceDelay).ConfigureAwait(false);
                    // The flag is cleared before the bump, so an address change during the bump
                    // schedules another one.
                    Interlocked.Exchange(ref _isAddressChangeGenerationPending, 0);
                    StartNewPoolGeneration("network address changed");
                }
                catch (Exception ex)
                {
                    Interlocked.Exchange(ref _isAddressChangeGenerationPending, 0);
                    LogError("HTTP: starting a new connection pool generation failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Logging is best-effort. A missing or failing logger must not break HTTP setup.
        /// </summary>
        private static void LogInformation(string message)
        {
            try { ServiceLocator.Logger.LogInformation(message); }
            catch (Exception) { }
        }

        private static void LogError(string message)
        {
            try { ServiceLocator.Logger.LogError(message); }
            catch (Exception) { }
        }

        internal enum ProxyKind { Direct, SystemDefault, Explicit, AppSettings }
        /// <summary>
        /// A null Key means the choice cannot be pooled. AppSettings is set only for the
        /// AppSettings kind.
        /// </summary>
        internal sealed record ProxyChoice(
            ProxyKind Kind,
            IWebProxy? Proxy,
            string? Key,
            AppProxySettings? AppSettings);

        /// <summary>
        /// Carries everything AcquireClientAsync needs to build or share a handler.
        /// </summary>
        internal sealed record HandlerRequest(
            ProxyChoice Proxy,
            bool AllowAutoRedirect,
            int MaxAutomaticRedirections,
            DecompressionMethods AutomaticDecompression,
            CookieContainer? Cookies,
            IReadOnlyList<X509Certificate> ClientCertificates);

        /// <summary>
        /// The key holds a hex SHA-256 of the password instead of the password itself, so changing
        /// only the password still yields a different pool key.
        /// </summary>
        internal sealed class AppProxySettings
        {
            public AppProxySettings(
                HttpProxyType type,
                string host,
                ushort port,
                bool authenticationEnabled,
                string userName,
                string password)
            {
                Type = type;
                Host = host;
                Port = port;
                AuthenticationEnabled = authenticationEnabled;
                UserName = userName;
                Password = password;
                string passwordFingerprint = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(password)));
                Key = $"app|{type}|{host}|{port}|{authenticationEnabled}|{userName}|{passwordFingerprint}";
            }

            public HttpProxyType Type { get; }
            public string Host { get; }
            public ushort Port { get; }
            public bool AuthenticationEnabled { get; }
            public string UserName { get; }
            public string Password { get; }
            public string Key { get; }
            /// <summary>
            /// Omits credentials.
            /// </summary>
            public override string ToString() => $"{Type} {Host}:{Port}";
        }

        /// <summary>
        /// Release disposes the client and its proxy only when this wrapper owns them. Pooled
        /// clients are left for the pool to retire.
        /// </summary>
        internal sealed class RequestClient
        {
            private readonly bool _ownsClient;
            private readonly IWebProxy? _ownedProxy;

            public RequestClient(HttpClient client, bool ownsClient, IWebProxy? ownedProxy = null)
            {
                Client = client;
                _ownsClient = ownsClient;
                _ownedProxy = ownedProxy;
            }

            public HttpClient Client { get; }

            public void Release()
            {
                if (_ownsClient)
                {
                    Client.Dispose();
                    DisposeProxy(_ownedProxy);
                }
            }
        }

        /// <summary>
        /// The invoker and client wrap one handler. The invoker does not dispose it and the client
        /// does, so Dispose frees the handler exactly once. The Interlocked flag makes repeated
        /// Dispose calls harmless.
        /// </summary>
        internal sealed class PooledHandler
        {
            private readonly IWebProxy? _ownedProxy;
            private int _isDisposed;

            public PooledHandler(
                HttpMessageHandler handler,
                bool isPinned,
                IWebProxy? ownedProxy)
            {
                IsPinned = isPinned;
                _ownedProxy = ownedProxy;
                Invoker = new HttpMessageInvoker(handler, disposeHandler: false);
                Client = new HttpClient(handler, disposeHandler: true)
                {
                    Timeout = Timeout.InfiniteTimeSpan
                };
            }

            public HttpClient Client { get; }
            public HttpMessageInvoker Invoker { get; }
            public bool IsPinned { get; }
            public bool IsDisposed => Volatile.Read(ref _isDisposed) == 1;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
                    return;

                Invoker.Dispose();
                Client.Dispose();
                DisposeProxy(_ownedProxy);
            }
        }

        /// <summary>
        /// Keeps one handler per generation and creates it lazily on the first send after the
        /// generation changes. The proxy is held here rather than in each PooledHandler, because
        /// every generation's handler reuses the same proxy.
        /// </summary>
        private sealed class GenerationalHandlers
        {
            private readonly Func<HttpMessageHandler> _factory;
            private readonly IWebProxy? _ownedProxy;
            private readonly object _lock = new();
            private PooledHandler? _current;
            private long _generation;
            private bool _isDisposed;

            public GenerationalHandlers(Func<HttpMessageHandler> factory, IWebProxy? ownedProxy)
            {
                _factory = factory;
                _ownedProxy = ownedProxy;
            }

            public HttpMessageInvoker GetCurrent()
            {
                // Read before taking the lock. A bump that lands after this read is picked up on
                // the next send.
                long generation = CurrentPoolGeneration;
                PooledHandler? retired = null;
                HttpMessageInvoker invoker;
                lock (_lock)
                {
                    // Sending after the owning client is disposed throws ObjectDisposedException.
                    ObjectDisposedException.ThrowIf(_isDisposed, this);
                    if (_current == null || _generation != generation)
                    {
                        retired = _current;
                        _current = new PooledHandler(
                            _factory(),
                            isPinned: false,
                            ownedProxy: null);
                        _generation = generation;
                    }
                    invoker = _current.Invoker;
                }

                // The replaced handler is disposed after the usual delay, outside the lock.
                if (retired != null)
                    _ = DisposeLaterAsync(retired);
                return invoker;
            }

            /// <summary>
            /// The current handler is disposed immediately, not delayed, and then the owned proxy
            /// is freed.
            /// </summary>
            public void Dispose()
            {
                PooledHandler? current;
                lock (_lock)
                {
                    if (_isDisposed)
                        return;
                    _isDisposed = true;
                    current = _current;
                    _current = null;
                }
                current?.Dispose();
                DisposeProxy(_ownedProxy);
            }
        }

        /// <summary>
        /// It has no InnerHandler. Each send asks for the invoker anew, so one HttpClient always
        /// uses the handler of the current generation.
        /// </summary>
        private sealed class CurrentGenerationHandler : DelegatingHandler
        {
            private readonly Func<HttpMessageInvoker> _currentInvoker;
            private readonly Action? _onDispose;

            public CurrentGenerationHandler(
                Func<HttpMessageInvoker> currentInvoker,
                Action? onDispose)
            {
                _currentInvoker = currentInvoker;
                _onDispose = onDispose;
            }

            protected override Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                return _currentInvoker().SendAsync(request, cancellationToken);
            }

            protected override HttpResponseMessage Send(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                return _currentInvoker().Send(request, cancellationToken);
            }

            protected override void Dispose(bool disposing)
            {
                // Runs the owner's cleanup only on explicit disposal, not from a finalizer.
                if (disposing)
                    _onDispose?.Invoke();
                base.Dispose(disposing);
            }
        }
    }
}

/*
 * Keeps per-server Xray configs, turns them into config files for xray and for a TUN front end,
 * and checks whether the tunnel carries traffic. Initialize registers the message handlers and
 * loads the saved set. UpdateConfigAsync fetches configs from the API, replaces each server's
 * entry and saves the set. PrepareXRayConfig and PrepareLeafConfig render templates from the XRay
 * folder beside the app into AppDataVersionFolder. The connection and liveness checks send HTTP
 * requests through the local xray endpoint and share a short-lived cache of the last passing LAN
 * IP. The config set and the alive cache each have their own lock, and Xray disconnect or sign-out
 * messages clear the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;
using System.IO;

namespace beltetro.ellaLin.Core.Providers.Protocols
{
    public class XrayProvider
    {
        /// <summary>
        /// Retry budgets: a connect check makes up to 5 attempts with a 5 s timeout each, a
        /// liveness check up to 3 with 3 s each, and failed attempts wait 1000 ms between tries, so
        /// a failing connect check can take about 5×5 + 4×1 = 29 s.
        /// </summary>
        private const int MaxAttemptsToCheckXrayConnection = 5;
        private const int MaxAttemptsToCheckAlive = 3;
        private const int CheckRetryDelayMs = 1000;

        // Records the last confirmed-alive LAN IP together with a timestamp, so liveness
        // checks within AliveCacheTtlMs skip the HTTP probe.
        private const long AliveCacheTtlMs = 5_000;
        /// <summary>
        /// One lock covers both cache fields, so the IP and the time it was stored are always read
        /// and written as a pair.
        /// </summary>
        private readonly object _aliveCacheLock = new();
        private string? _aliveCacheLanIp;
        /// <summary>
        /// Holds an Environment.TickCount64 reading in milliseconds, and 0 after the cache is
        /// cleared.
        /// </summary>
        private long _aliveCacheTickMs;

        /// <summary>
        /// Name of the saved config set in AppDataVersionFolder, read by Initialize, rewritten by
        /// UpdateConfigAsync and deleted on sign-out.
        /// </summary>
        private const string FileName = "xrayConfig.json";
        private const string ConfigTemplateName = "templateConfig.json";
        private const string LeafTemplateName = "leafTemplate.conf";
        /// <summary>
        /// Replaced by the JSON text of the config's first outbound only.
        /// </summary>
        private const string OutboundsSection = "<VLESS_OUTBOUNDS>";
        private const string RemoteIpPlaceholder = "<VLESS_VPN_PROXY_REMOTE_IP>";
        private const string CheckConnectionUrlPattern = "http://{0}";
        private const string PathToCheckConnection = "myip.php";

        private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;
        /// <summary>
        /// Every read or write of XrayConfigs in this class takes this lock, because updates, reads
        /// and the sign-out handler can run at the same time.
        /// </summary>
        private readonly object _xrayConfigsLock = new();

        private static readonly TimeSpan XrayConnectionCheckTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan AliveCheckTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Both values are read from the loopback endpoint provider on each access instead of being
        /// cached here.
        /// </summary>
        public string LocalIp => ProviderLocator.XrayLoopbackEndpointProvider.LocalIp;
        public int LocalPort => ProviderLocator.XrayLoopbackEndpointProvider.LocalPort;

        public const string PersistentTunName = "beltetroVPN";
        public const string PersistentTunGuid = "9020088D-FCE6-4284-87A6-0A88E1399677";
        private const string TunNamePrefix = "beltetroVPN";

        /// <summary>
        /// Once set, the chosen TUN address, gateway and name stay fixed, because nothing in this
        /// class clears this flag.
        /// </summary>
        private bool _tunInitialized;
        private string _tunAddress = string.Empty;
        private string _tunGateway = string.Empty;
        private string _tunName = string.Empty;

        public string TunAddress => _tunAddress;
        public string TunGateway => _tunGateway;
        public string TunName => _tunName;

        private Dictionary<string, string> BuildConfigStrings()
        {
            return new Dictionary<string, string>
            {
                ["<VLESS_VPN_PROXY_DNS>"] = ValidationHelper.GetEffectiveDnsServer(SettingsProvider.Instance.GetSetting<string>("DnsServer", null), "1.1.1.1"),
                ["<VLESS_VPN_PROXY_LOCAL_ADDRESS>"] = LocalIp,
                ["<VLESS_VPN_PROXY_LOCAL_PORT>"] = LocalPort.ToString()
            };
        }

        /// <summary>
        /// UpdateConfigAsync keeps one entry per ServerId, but entries loaded from disk are added
        /// as they are.
        /// </summary>
        public HashSet<XrayConfig> XrayConfigs { get; } = [];

        /// <summary>
        /// Set from the result of CheckXrayConnectionAsync and cleared when Xray disconnects; the
        /// liveness check never changes it.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// The handlers are registered before the file is read, so they are active even when the
        /// file is missing or unreadable and the set stays empty. Loaded configs are added to the
        /// set, not swapped in for it.
        /// </summary>
        public void Initialize()
        {
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, (recipient, message) => OnAuthStateChanged(recipient, message));
            WeakReferenceMessenger.Default.Register<VpnStateChangedMessage>(this, (recipient, message) => OnVpnStateChanged(recipient, message));

            var storedConfigs = JsonFileHelper.ReadJson<HashSet<XrayConfig>>(Constants.AppDataVersionFolder, FileName);
            if (storedConfigs == null)
            {
                return;
            }

            lock (_xrayConfigsLock)
            {
                foreach (var xrayConfig in storedConfigs)
                {
                    XrayConfigs.Add(xrayConfig);
                }
            }
        }

        public async Task UpdateConfigAsync(string code, List<Server> servers, bool isBackground = false)
        {
            // With no servers, no request is sent and neither the set nor the file changes.
            if (!servers.Any())
            {
                return;
            }

            var policy = isBackground ? RetryTimeoutProvider.Background : RetryTimeoutProvider.Init;
            var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
            Dictionary<string, XrayConfig>? xrayConfigsWithServerId = null;
            for (int attempt = 0; attempt < policy.MaxAttempts; attempt++)
            {
                // Ids are joined with commas, so servers 3 and 7 are sent as "servers=3,7".
                var serversString = string.Join(",", servers.Select(s => s.Id));
                var data = new Dictionary<string, string>
                {
                    ["code"] = code,
                    ["servers"] = serversString,
                    ["out"] = "js"
                };

                try
                {
                    // Each attempt builds a new request with a timeout that depends on the attempt
                    // index under the chosen policy.
                    var request = _httpRequestBuilderFactory.Create()
                        .Create(null)
                        .SetTimeout(timeoutProvider.GetTimeout(policy, attempt))
                        .Post("/api/vpn_get_config_xray.php")
                        .WithFormDataBody(data);
                    var response = await request.SendAsync();
                    xrayConfigsWithServerId = await ResponseParser.DeserializeAsync<Dictionary<string, XrayConfig>>(response);
                    if (xrayConfigsWithServerId != null)
                    {
                        break;
                    }
                    ServiceLocator.Logger.LogInformation($"UpdateConfigAsync attempt {attempt + 1}/{policy.MaxAttempts}: null response, retrying...");
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError($"UpdateConfigAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
                }

                // The delay happens only between attempts. When the last attempt fails, the method
                // returns and the set and file keep their old contents.
                if (attempt < policy.MaxAttempts - 1)
                {
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                }
                else
                {
                    ServiceLocator.Logger.LogError("UpdateConfigAsync: all retry attempts exhausted");
                    return;
                }
            }

            if (xrayConfigsWithServerId != null)
            {
                // The API keys each config by server id. Stamp the server id and the matched
                // server's xray version onto each config before it lands in the in-memory/persisted set.
                foreach (var pair in xrayConfigsWithServerId)
                {
                    // Keys that are not numbers are skipped, because each config must be matched
                    // to an integer server id.
                    if (!int.TryParse(pair.Key, out var serverId))
                    {
                        continue;
                    }

                    // If the key is not in the requested list, or that server has no "xray"
                    // service, the config is still stored with its ServerId but without a Version.
                    var server = servers.FirstOrDefault(s => s.Id == serverId);
                    if (server?.Services?.TryGetValue("xray", out var xrayService) == true)
                    {
                        pair.Value.Version = xrayService.Version;
                    }
                    pair.Value.ServerId = serverId;

                    lock (_xrayConfigsLock)
                    {
                        // XrayConfig has no equality of its own, so the server's older config is
                        // dropped first; otherwise PrepareXRayConfig would keep finding it.
                        XrayConfigs.RemoveWhere(config => config.ServerId == serverId);
                        XrayConfigs.Add(pair.Value);
                    }
                }
            }

            // The file is written only when the set is non-empty, so an empty set never overwrites
            // a saved one.
            lock (_xrayConfigsLock)
            {
                if (XrayConfigs.Any())
                {
                    JsonFileHelper.WriteJson(XrayConfigs, Constants.AppDataVersionFolder, FileName);
                }
            }
        }

        /// <summary>
        /// A server is returned when every stored config either belongs to another server or has a
        /// Version that differs from the server's xray service version. For example, server 5 with
        /// version "2" and a stored config for 5 at "1" is returned, but not if the stored config
        /// is at "2". A server without an xray service is left out once any config for its id
        /// exists. With an empty set, All is true and every server is returned. The snapshot lets
        /// the predicate run outside the lock.
        /// </summary>
        public List<Server> GetServersWithoutConfigs(List<Server> servers)
        {
            HashSet<XrayConfig> configsSnapshot;
            lock (_xrayConfigsLock)
            {
                configsSnapshot = new HashSet<XrayConfig>(XrayConfigs);
            }

            return servers.Where(server => configsSnapshot.All(x => 
                (server.Id.HasValue && x.ServerId != server.Id) || (server.Services?.TryGetValue("xray", out var xrayService) == true && xrayService.Version?.Equals(x.Version, StringComparison.Ordinal) == false)
                )).Select(server => server).ToList();
        }

        /// <summary>
        /// Only configs with at least one outbound count, which is the same check PrepareXRayConfig
        /// uses before it writes a file.
        /// </summary>
        public HashSet<int> GetUsableConfigServerIds()
        {
            lock (_xrayConfigsLock)
            {
                return XrayConfigs
                    .Where(IsXrayConfigUsable)
                    .Select(config => config.ServerId)
                    .ToHashSet();
            }
        }

        public string PrepareXRayConfig(int serverId, string? lanIp = null)
        {
            // The id -1 means "no server" and returns empty without touching any file.
            if (serverId == -1)
            {
                return string.Empty;
            }

            XrayConfig? xrayConfig;
            lock (_xrayConfigsLock)
            {
                xrayConfig = XrayConfigs.FirstOrDefault(x => x.ServerId == serverId);
            }
            // Empty is returned when there is no config or it has no outbounds. That check also
            // keeps the Outbounds?[0] accesses below in range.
            if (!IsXrayConfigUsable(xrayConfig))
            {
                return string.Empty;
            }

            var remoteIp = string.Empty;
            // The remote address is read from settings.vnext[0].address of the first outbound. If
            // any part is missing, the file is still written and an empty string is returned, so
            // an empty result alone does not tell whether a file was written.
            if (xrayConfig.Outbounds?[0].TryGetProperty("settings", out var vpnSettings) == true && vpnSettings.TryGetProperty("vnext", out var vNextArray) && vNextArray.GetArrayLength() > 0)
            {
                var firstVNext = vNextArray[0];
                if (firstVNext.TryGetProperty("address", out var addressProp))
                {
                    remoteIp = addressProp.GetString() ?? string.Empty;
                }
            }

            // The output name is different from the saved set's file name (xrayConfig.json), so
            // the two files never overwrite each other.
            const string configFileName = "xray_config.json";

            var targetPath = Path.Combine(Constants.AppDataVersionFolder, configFileName);
            using var reader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "XRay", ConfigTemplateName));
            using var writer = new StreamWriter(targetPath, false);
            var configText = reader.ReadToEnd();
            // Generic placeholders are filled first, then the outbound JSON is inserted, then
            // split-tunnel rules are applied with the LAN IP when one is given.
            foreach (var pair in BuildConfigStrings())
            {
                configText = configText.Replace(pair.Key, pair.Value);
            }
            configText = configText.Replace(OutboundsSection, xrayConfig.Outbounds?[0].ToString());
            configText = ProviderLocator.SplitTunnelIpProvider.ApplyToXrayConfig(
                configText,
                string.IsNullOrWhiteSpace(lanIp) ? Array.Empty<string>() : new[] { lanIp });
            // The remote-IP placeholder is replaced last, across the whole text, so it is also
            // filled wherever it appears in the inserted outbound or split-tunnel text.
            configText = configText.Replace(RemoteIpPlaceholder, remoteIp);
            writer.Write(configText);

            return remoteIp;
        }

        public string PrepareLeafConfig(string dnsServer)
        {
            // TUN values must be chosen before the template is filled, because three placeholders
            // use them.
            EnsureTunConfig();

            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "XRay", LeafTemplateName);
            var outputPath = Path.Combine(Constants.AppDataVersionFolder, "leaf.conf");

            var config = File.ReadAllText(templatePath);
            config = config.Replace("<TUN_NAME>", _tunName)
                           .Replace("<TUN_ADDRESS>", _tunAddress)
                           .Replace("<TUN_GATEWAY>", _tunGateway)
                           .Replace("<TUN_DNS_SERVER>", dnsServer)
                           .Replace("<SOCKS_ADDRESS>", LocalIp)
                           .Replace("<SOCKS_PORT>", LocalPort.ToString());

            var forcedTunnelHosts = VpnBypassProvider.GetForcedTunnelIpv4Hosts(ProviderLocator.VpnBypassProvider.VpnCp, ProviderLocator.VpnBypassProvider.Routes);
            if (forcedTunnelHosts.Count > 0)
            {
                var block = new StringBuilder();
                block.AppendLine("# Forced-tunnel IPs: always route through VPN (SOCKS -> xray -> VLESS)");
                foreach (var host in forcedTunnelHosts)
                {
                    block.AppendLine($"IP-CIDR, {host}/32, SOCKS");
                }

                const string multicastSentinel = "IP-CIDR, 224.0.0.0/4, Direct";
                config = config.Replace(multicastSentinel, block.ToString().TrimEnd() + Environment.NewLine + multicastSentinel);
            }

            File.WriteAllText(outputPath, config);
            ServiceLocator.Logger.LogInformation($"Leaf config prepared: {outputPath} (tun={_tunAddress} gw={_tunGateway} dns={dnsServer} socks={LocalIp}:{LocalPort})");

            return outputPath;
        }

        private void EnsureTunConfig()
        {
            if (_tunInitialized)
            {
                return;
            }

            var rng = Random.Shared;
            var adapters = NetworkInterface.GetAllNetworkInterfaces();

            for (var attempt = 0; attempt < 50; attempt++)
            {
                // Random.Next excludes its upper bound, so the second octet is 1–254 and the third
                // is 0–254.
                var octet2 = rng.Next(1, 255);
                var octet3 = rng.Next(0, 255);
                var subnet = $"10.{octet2}.{octet3}";
                var gateway = $"{subnet}.1";
                var address = $"{subnet}.2";

                // The trailing dot in the prefix stops subnet 10.37.20 from matching an adapter
                // address such as 10.37.200.5.
                var occupied = adapters.Any(ni =>
                    ni.GetIPProperties().UnicastAddresses.Any(ua =>
                        ua.Address.ToString().StartsWith($"{subnet}.")));

                if (!occupied)
                {
                    _tunAddress = address;
                    _tunGateway = gateway;
                    _tunName = PersistentTunName;
                    _tunInitialized = true;
                    ServiceLocator.Logger.LogInformation($"TUN subnet chosen: {subnet}.0/24 (attempt {attempt + 1})");
                    return;
                }
            }

            _tunAddress = "10.253.254.2";
            _tunGateway = "10.253.254.1";
            _tunName = PersistentTunName;
            _tunInitialized = true;
            ServiceLocator.Logger.LogInformation("TUN subnet fallback: 10.253.254.0/24");
        }

        public async Task<bool> CheckXrayConnectionAsync(string? lanIp, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(lanIp))
            {
                IsActive = false;
                return false;
            }

            // A (re)connect must always be genuinely probed - drop any cached alive verdict.
            InvalidateAliveCache();

            // If the token is cancelled, the exception leaves this method before IsActive is
            // assigned, so IsActive keeps its old value.
            var active = await ProbeXrayTunnelAsync(lanIp, MaxAttemptsToCheckXrayConnection, XrayConnectionCheckTimeout, "connection", token);
            IsActive = active;
            if (active)
            {
                StoreAliveCache(lanIp);
            }

            return active;
        }

        public async Task<bool> IsXrayConnectionAliveAsync(string? lanIp, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(lanIp))
            {
                return false;
            }

            // Serve from a recent passing probe.
            if (IsAliveCacheFresh(lanIp))
            {
                return true;
            }

            var alive = await ProbeXrayTunnelAsync(lanIp, MaxAttemptsToCheckAlive, AliveCheckTimeout, "alive", token);
            if (alive)
            {
                StoreAliveCache(lanIp);
            }
            else
            {
                InvalidateAliveCache();
            }

            return alive;
        }

        /// <summary>
        /// Cleared state stores null, which never equals a non-blank lanIp. Example: stored at tick
        /// 10,000, a check at 14,999 is fresh (4,999 &lt; 5,000), and one at 15,000 is not.
        /// </summary>
        private bool IsAliveCacheFresh(string lanIp)
        {
            lock (_aliveCacheLock)
            {
                return string.Equals(_aliveCacheLanIp, lanIp, StringComparison.Ordinal)
                       && unchecked((Environment.TickCount64 - _aliveCacheTickMs) < AliveCacheTtlMs);
            }
        }

        private void StoreAliveCache(string lanIp)
        {
            lock (_aliveCacheLock)
            {
                _aliveCacheLanIp = lanIp;
                _aliveCacheTickMs = Environment.TickCount64;
            }
        }

        private void InvalidateAliveCache()
        {
            lock (_aliveCacheLock)
            {
                _aliveCacheLanIp = null;
                _aliveCacheTickMs = 0;
            }
        }

        /// <summary>
        /// One request builder is reused, but each attempt gets a new handler whose WebProxy points
        /// at the local xray endpoint, so the request goes through the tunnel.
        /// </summary>
        private async Task<bool> ProbeXrayTunnelAsync(string lanIp, int maxAttempts, TimeSpan attemptTimeout, string checkName, CancellationToken token)
        {
            var url = string.Format(CheckConnectionUrlPattern, lanIp);
            using var requestBuilder = _httpRequestBuilderFactory.Create()
                .WithDomain(url);

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var proxyHandler = new HttpClientHandler
                    {
                        Proxy = new WebProxy(LocalIp, LocalPort),
                        UseProxy = true
                    };

                    using var response = await requestBuilder
                        .Create(proxyHandler)
                        .SetTimeout(attemptTimeout)
                        .Post(PathToCheckConnection)
                        .SendAsync(token);

                    if (response.IsSuccessStatusCode)
                    {
                        var json = await ResponseParser.DeserializeAsync<JsonElement>(response);

                        // A success status counts only if the JSON has "xray": true. Without it,
                        // continue skips the retry delay, so the next attempt starts at once.
                        if (json.TryGetProperty("xray", out var xrayElement) && xrayElement.ValueKind == JsonValueKind.True)
                        {
                            if (attempt > 1)
                            {
                                ServiceLocator.Logger.LogInformation($"XRay {checkName} check passed on attempt {attempt}/{maxAttempts}.");
                            }

                            return true;
                        }

                        ServiceLocator.Logger.LogInformation($"XRay {checkName} check {attempt}/{maxAttempts}: response has no \"xray\": true.");
                        continue;
                    }

                    // HTTP 429 counts as a pass because the server was reached through the proxy.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        ServiceLocator.Logger.LogInformation($"XRay {checkName} check: server answered HTTP 429; the tunnel is up.");
                        return true;
                    }

                    ServiceLocator.Logger.LogInformation($"XRay {checkName} check {attempt}/{maxAttempts}: HTTP {(int)response.StatusCode}.");
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogInformation($"XRay {checkName} check {attempt}/{maxAttempts} failed: {ex.Message}");
                }

                if (attempt < maxAttempts)
                {
                    // The delay also watches the token, so cancelling during the wait ends the
                    // probe with an exception instead of false.
                    await Task.Delay(CheckRetryDelayMs, token);
                }
            }

            ServiceLocator.Logger.LogError($"XRay {checkName} check failed after {maxAttempts} attempts.");
            return false;
        }

        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            // On sign-out, the saved file is deleted and the in-memory set is cleared, so configs
            // are never reused across accounts. The set is cleared even when the delete fails.
            if (message.CurrentState == AuthState.NotAuthenticated)
            {
                try
                {
                    var configFilePath = Path.Combine(Constants.AppDataVersionFolder, FileName);
                    File.Delete(configFilePath);
                }
                catch
                {
                    // Ignore if deletion fails
                }

                lock (_xrayConfigsLock)
                {
                    XrayConfigs.Clear();
                }
            }
        }

        private void OnVpnStateChanged(object recipient, VpnStateChangedMessage message)
        {
            // Only Xray disconnects matter here. Clearing the cache makes the next liveness check
            // probe again instead of trusting an earlier pass.
            if (message.NewState == VpnState.Disconnected && message.VpnProtocol == VpnProtocol.Xray)
            {
                InvalidateAliveCache();
                if (IsActive)
                {
                    IsActive = false;
                }
            }
        }

        /// <summary>
        /// Xray needs at least one outbound.
        /// </summary>
        internal static bool IsXrayConfigUsable(XrayConfig? config)
        {
            // A null config or a null Outbounds list both fail the property pattern and return
            // false.
            return config?.Outbounds is { Count: > 0 };
        }
    }
}

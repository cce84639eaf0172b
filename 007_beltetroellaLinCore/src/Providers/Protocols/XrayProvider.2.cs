/*
 * Manages Xray connection configs for each server and the runtime config file built from them.
 * UpdateConfigAsync fetches configs for a list of servers, tags each one with its server id and
 * xray service version, and saves the set to a JSON cache that Initialize reloads.
 * GetServersWithoutConfigs uses those versions to pick servers that need a refetch.
 * PrepareXRayConfig turns one server's stored outbound into a full config by filling a template.
 * CheckXrayConnectionAsync then tests the tunnel through the local proxy endpoint and records the
 * outcome in IsActive. Logging out deletes the cache, and an Xray disconnect resets IsActive.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Check;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers.Protocols;

public class XrayProvider
{
    private const int MaxAttemptsToCheckXrayConnection = 10;
    private const string FileName = "xrayConfig.json";
    private const string ConfigTemplateName = "templateConfig.json";

    private const string OutboundsSection = "<VLESS_OUTBOUNDS>";

    private const string CheckConnectionUrlPattern = "http://{0}";
    private const string PathToCheckConnection = "myip.php";

    private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory 
        = ServiceLocator.HttpRequestBuilderFactory;

    /// <summary>
    /// UpdateConfigAsync keeps at most one entry per ServerId by removing any existing entry before
    /// adding a new one.
    /// </summary>
    public HashSet<XrayConfig> XrayConfigs { get; } = [];

    public string LocalIp => ProviderLocator.XrayLoopbackEndpointProvider.LocalIp;
    public int LocalPort => ProviderLocator.XrayLoopbackEndpointProvider.LocalPort;
    /// <summary>
    /// The keys are placeholders in the template file, and PrepareXRayConfig replaces each one with
    /// its value; the address and port come from the loopback endpoint provider every time this is
    /// called.
    /// </summary>
    private Dictionary<string, string> BuildConfigStrings() => new()
    {
        ["<VLESS_VPN_PROXY_DNS>"] = "1.1.1.1",
        ["<VLESS_VPN_PROXY_LOCAL_ADDRESS>"] = LocalIp,
        ["<VLESS_VPN_PROXY_LOCAL_PORT>"] = LocalPort.ToString(),
    };

    public bool IsActive { get; set; }

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<VpnStateChangedMessage>(this, OnVpnStateChanged);

        // The cache is read once here; if the file is absent or unreadable and ReadJson yields
        // null, the set stays empty.
        var configs = JsonFileHelper.ReadJson<HashSet<XrayConfig>>(Constants.AppDataVersionFolder, FileName);
        if (configs != null)
        {
            foreach (var config in configs)
            {
                XrayConfigs.Add(config);
            }
        }
    }

    public async Task UpdateConfigAsync(string code, List<Server> servers, bool isBackground = false)
    {
        if (!servers.Any()) return;

        // Background updates use a separate retry policy from foreground ones.
        var policy = isBackground ? RetryTimeoutProvider.Background : RetryTimeoutProvider.Init;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
        Dictionary<string, XrayConfig>? result = null;
        for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            // Server ids are sent comma-separated, for example ids 3 and 7 become "3,7"; the reply
            // is a map from id strings to configs.
            var serversString = string.Join(",", servers.Select(s => s.Id));
            var formDataBody = new Dictionary<string, string>
            {
                { "code", code },
                { "servers", serversString },
                { "out", "js" }
            };

            try
            {
                var response = await _httpRequestBuilderFactory.Create()
                    .Create()
                    .SetTimeout(timeoutProvider.GetTimeout(policy, attempt))
                    .Post("/api/vpn_get_config_xray.php")
                    .WithFormDataBody(formDataBody)
                    .SendAsync();
                result = await ResponseParser.DeserializeAsync<Dictionary<string, XrayConfig>>(response);
                // A reply that deserializes to null counts as a failure and is retried, just like
                // an exception.
                if (result != null) break;
                    
                ServiceLocator.Logger.LogInformation($"UpdateConfigAsync attempt {attempt + 1}/{policy.MaxAttempts}: null response, retrying...");
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"UpdateConfigAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }

            if (attempt < policy.MaxAttempts - 1)
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
            else
            {
                ServiceLocator.Logger.LogError("UpdateConfigAsync: all retry attempts exhausted");
                // Giving up returns before the cache is rewritten, so the stored configs stay as
                // they were.
                return;
            }
        }
                        
        if (result != null)
        {
            // Entries whose key is not an integer are ignored. For the others, the version is
            // copied from the matching server's "xray" service when there is one, and otherwise
            // left as the reply gave it.
            foreach (var config in result)
            {
                // Добавляем версию XrayConfig при наличии нужного сервера
                if (int.TryParse(config.Key, out var serverId))
                {
                    var server = servers.FirstOrDefault(s => s.Id == serverId);
                    if (server != null)
                    {
                        if (server.Services?.TryGetValue("xray", out var service) ?? false)
                        {
                            config.Value.Version = service.Version;
                        }
                    }

                    config.Value.ServerId = serverId;

                    XrayConfigs.RemoveWhere(x => x.ServerId == serverId);
                    XrayConfigs.Add(config.Value);
                }
            }
        }
                    
        // Запись в файл
        if (XrayConfigs.Any())
        {
            // The cache is not rewritten when the set is empty.
            JsonFileHelper.WriteJson(XrayConfigs, Constants.AppDataVersionFolder, FileName);
        }
    }

    public List<Server> GetServersWithoutConfigs(List<Server> servers)
    {
        // A server is kept unless some stored config for its id has a non-null version equal, by
        // ordinal comparison, to the server's current xray service version. Servers with no
        // config, a null version, no xray service or a changed version are all returned.
        return servers
            .Where(server => XrayConfigs.All(x => 
                (x.ServerId != server.Id || x.Version == null ||
                 !(server.Services?.TryGetValue("xray", out var service) ?? false) ||
                 !service.Version!.Equals(x.Version, StringComparison.Ordinal))))
            .Select(server => server)
            .ToList();
    }

    public string PrepareXRayConfig(int serverId, string? lanIp = null)
    {
        // An id of -1 is treated as "no server" and gives an empty result without touching any
        // file.
        if (serverId == -1) return string.Empty;

        var xrayConfig = XrayConfigs.FirstOrDefault(x => x.ServerId == serverId);
        if (xrayConfig?.Outbounds is not { Count: > 0 }) return string.Empty;

        var ipAddress = string.Empty;
        var outbounds = xrayConfig.Outbounds;

        // The returned address is read from outbounds[0].settings.vnext[0].address; if any part of
        // that path is missing, the result is an empty string but the config file is still
        // written.
        if (outbounds is not null 
            && outbounds[0].TryGetProperty("settings", out var settings) &&
            settings.TryGetProperty("vnext", out var vnext) 
            && vnext.GetArrayLength() > 0)
        {
            var firstVnextElement = vnext[0];
            if (firstVnextElement.TryGetProperty("address", out var addressElement))
            {
                ipAddress = addressElement.GetString() ?? string.Empty;
            }
        }

        // This is the generated runtime config, a separate file from the per-server cache named by
        // FileName.
        var targetPath = Path.Combine(Constants.AppDataVersionFolder, "xray_config.json");

        using var reader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XRay", ConfigTemplateName));
        // The target is opened with append set to false, so each call replaces the previous file.
        using var writer = new StreamWriter(targetPath, false);

        var fileContent = reader.ReadToEnd();

        fileContent = BuildConfigStrings()
            .Aggregate(fileContent, (current, pair) => current.Replace(pair.Key, pair.Value));

        // Only the first outbound is put into the template, as its raw JSON text.
        fileContent = fileContent.Replace(OutboundsSection, outbounds?[0].ToString());
        // The LAN address, when given, is passed on as a one-element list so the split-tunnel
        // rules can add it to the config.
        fileContent = ProviderLocator.SplitTunnelIpProvider.ApplyToXrayConfig(
            fileContent,
            string.IsNullOrWhiteSpace(lanIp) ? Array.Empty<string>() : [lanIp]);

        writer.Write(fileContent);

        return ipAddress;
    }

    public async Task<bool> CheckXrayConnectionAsync(string lanIp)
    {
        if (string.IsNullOrWhiteSpace(lanIp)) return false;

        try
        {
            var domain = string.Format(CheckConnectionUrlPattern, lanIp);
            var requestBuilderBase = _httpRequestBuilderFactory.Create().WithDomain(domain);
            using var requestBuilder = requestBuilderBase;
            HttpResponseMessage? response = null;
            // Every attempt goes through the local Xray endpoint as an HTTP proxy, so a reply
            // proves the traffic passed through the tunnel.
            var proxy = new WebProxy(LocalIp, LocalPort);

            // Up to ten attempts, each with an eight-second timeout and a one-second pause after a
            // failure; IsActive follows the status of the latest attempt.
            for (var i = 0; i < MaxAttemptsToCheckXrayConnection; ++i)
            {
                var request = requestBuilder.Create(new HttpClientHandler
                {
                    Proxy = proxy,
                    UseProxy = true,
                })
                    .SetTimeout(TimeSpan.FromSeconds(8))
                    .Post(PathToCheckConnection);
                response = await request.SendAsync();
                    
                IsActive = response.IsSuccessStatusCode;

                if (response.IsSuccessStatusCode) break;
                await Task.Delay(1000);
            }

            if (response != null && IsActive)
            {
                var myIpInfo = await ResponseParser.DeserializeAsync<JsonElement>(response);

                // A 2xx status is not enough: the JSON body must contain "xray" set to literal
                // true, otherwise the check fails.
                if (!myIpInfo.TryGetProperty("xray", out var xrayProperty) || xrayProperty.ValueKind != JsonValueKind.True)
                    IsActive = false;
            }

            return IsActive;
        }
        catch
        {
            // Any exception makes the method return false without changing IsActive.
            return false;
        }
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        if (message.CurrentState == AuthState.LogOut)
        {
            try
            {
                // A failure to delete the cache file is ignored, and the in-memory configs are
                // cleared anyway.
                File.Delete(Path.Combine(Constants.AppDataVersionFolder, FileName));
            }
            catch { }

            XrayConfigs.Clear();
        }
    }

    private void OnVpnStateChanged(object recipient, VpnStateChangedMessage message)
    {
        // Only a disconnect of the Xray protocol clears the flag; state changes for other
        // protocols leave it as it is.
        if (IsActive 
            && message.NewState == VpnManager.Abstracts.Entities.VpnState.Disconnected 
            && message.VpnProtocol == VpnProtocol.Xray)
        {
            IsActive = false;
        }
    }
}

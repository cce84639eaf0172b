using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using CommunityToolkit.Mvvm.Messaging;
using static VpnManager.OpenVPN.Infrastructure.OpenVpnConfig;
using VpnManager.Abstracts.Entities;
using VpnManager.OpenVPN.Infrastructure;
using VpnManager.WireGuard.Infrastructure;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Core.Services;

public class VpnConfigService : IVpnConfigService
{
    /// <summary>
    /// These three fields are resolved from ServiceLocator when the instance is constructed, so the
    /// locator must already be populated before this service is created.
    /// </summary>
    private readonly ILogger _logger = ServiceLocator.Logger;
    private readonly IAuthService _authService = ServiceLocator.AuthService;
    private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;
    /// <summary>
    /// Holds bare file names, not paths, of proxy credential files written under
    /// AppDataVersionFolder. PrepareOpenVPNConfig adds to it and OnDisplayedVpnStateChanged deletes
    /// the files and empties it.
    /// </summary>
    private readonly List<string> _credentialFilenames = [];
    private const string WindowsConfigPath = "windows/config";
    private const string CrtExtension = ".crt";
    private const string KeyExtension = ".key";
    /// <summary>
    /// Size limits for the OpenVPN archive: 32 MiB (33,554,432 bytes) for the whole download, which
    /// is also passed to the request builder as the maximum response size, at most 32 entries, and
    /// 2 MiB per uncompressed entry.
    /// </summary>
    private const int MaxConfigArchiveBytes = 32 * 1024 * 1024;
    private const int MaxConfigArchiveEntries = 32;
    private const long MaxConfigEntryBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The awg form value used the last time PrepareWireGuardConfigAsync wrote the config file. It
    /// is null until a file is written in this process, so a file left by an earlier run never
    /// passes the awg check and is fetched again on first use.
    /// </summary>
    private string? _configAwgParam;
    internal const string Awg3ApiParam = "5";

    public VpnConfigService()
    {
        // IsInitialStartupLoad is read here, before the task starts, so it reflects the moment the
        // code changed. It is later passed as suppressModal, so an error during the startup load
        // does not produce a status message.
        _authService.ActiveCodeChanged += (_, _) =>
        {
            var isStartupLoad = _authService.IsInitialStartupLoad;
            // Fire-and-forget: every exception from the download is caught inside the task and
            // routed to HandleAndReportConfigError, so nothing escapes to the event raiser.
            _ = Task.Run(async () =>
            {
                var title = Application.Current.TryFindResource("VpnGenConfigApiFailedTitleString")?.ToString() ?? string.Empty;
                try
                {
                    // Readiness is cleared and a Connecting status is shown before the download.
                    // Listeners can then tell a config refresh is in progress.
                    IsReady = false;
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Connecting, ProgressStatusType.Indeterminate, [(Application.Current.TryFindResource("GettingOpenVpnCertificatesAndDownloadServerListString")?.ToString() ?? string.Empty)], true));
                    await InitializeOpenVpnConfigsAsync();
                    // Success is announced twice, by ConfigsReadyMessage and by the ConfigsReady
                    // event. The failure path only sends ConfigsReadyMessage(false) and never
                    // raises the event.
                    IsReady = true;
                    WeakReferenceMessenger.Default.Send(new ConfigsReadyMessage(true));
                    ConfigsReady?.Invoke(this, true);
                }
                catch (Exception ex)
                {
                    HandleAndReportConfigError(title, ex, "/api/vpn_get_config.php", isStartupLoad);
                }
            });
            // Clears IsReady on the thread that raised ActiveCodeChanged as well, independent of
            // the background task.
            IsReady = false;
        };
        // WeakReferenceMessenger throws if the same recipient registers twice for a message type,
        // so each registration is guarded.
        if (!WeakReferenceMessenger.Default.IsRegistered<DisplayedVpnStateChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        }
        if (!WeakReferenceMessenger.Default.IsRegistered<AuthStateChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        }
    }

    /// <summary>
    /// Raised only with true, after the OpenVPN files are in place.
    /// </summary>
    public event EventHandler<bool>? ConfigsReady;
    /// <summary>
    /// Written by the code-change handler and by HandleAndReportConfigError; outside callers can
    /// only read it.
    /// </summary>
    public bool IsReady { get; private set; }

    /// <summary>
    /// Downloads the OpenVPN certificate archive for the selected code unless a complete cached set
    /// is on disk. It retries the POST according to the Init retry policy, validates and extracts
    /// every entry, then publishes the file list to settings.
    /// </summary>
    public async Task InitializeOpenVpnConfigsAsync()
    {
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
        // A missing code throws before any network call; in the code-change handler this lands in
        // HandleAndReportConfigError's default case.
        if (String.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentNullException(code, "Code is null or empty");
        }
        // The setting holds JSON mapping a code to its extracted file names, e.g.
        // {"ABC":["in_ABC.crt","in_ABC.key"]}. It is a cache hit only if the current code has an
        // entry and every listed file still exists; an empty list also counts as a hit, because
        // All over no items is true.
        var cachedConfigs = SettingsProvider.Instance.GetSetting<string>("OpenVpnConfigFileNamesJson");
        var isCached = false;
        if (!String.IsNullOrWhiteSpace(code) && !String.IsNullOrWhiteSpace(cachedConfigs))
        {
            if (JsonSerializer.Deserialize<Dictionary<string, HashSet<string>>>(cachedConfigs)?.TryGetValue(code, out var cachedFileNames) == true)
            {
                isCached = cachedFileNames.Select(fileName => Path.Combine(Constants.AppDataVersionFolder, fileName)).All(File.Exists);
            }
        }
        if (isCached)
        {
            return;
        }
        // Form fields sent with the request; the os and tls_crypt values are fixed for every call.
        var formData = new Dictionary<string, string>
        {
            { "code", code },
            { "os", "onlycert" },
            { "tls_crypt", "2" }
        };
        var title = Application.Current.TryFindResource("VpnGenConfigApiFailedTitleString")?.ToString() ?? string.Empty;
        var policy = RetryTimeoutProvider.Init;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
        HttpResponseMessage? response = null;
        string? rawBody = null;
        // Each attempt either breaks on a success status, or logs and retries on an error status
        // or exception. Example with MaxAttempts 3: attempts 0 and 1 wait GetRetryDelay(policy, 0)
        // and GetRetryDelay(policy, 1) after failing, and a failure on attempt 2 throws at once
        // without delay.
        for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            try
            {
                // A fresh builder is created and disposed on each attempt; the timeout comes from
                // the provider for that attempt index.
                using var requestBuilder = _httpRequestBuilderFactory.Create();
                var timeout = timeoutProvider.GetTimeout(policy, attempt);
                response = await requestBuilder
                    .Create()
                    .SetTimeout(timeout)
                    .WithMaxResponseSize(MaxConfigArchiveBytes)
                    .Post("/api/vpn_get_config.php")
                    .WithFormDataBody(formData)
                    .SendAsync();
                if (response.IsSuccessStatusCode)
                {
                    break;
                }
                // Keeps the body of the latest error response so it can be attached to the final
                // exception and shown as the server reply.
                rawBody = await ResponseParser.DeserializeToStringAsync(response) ?? string.Empty;
                ServiceLocator.Logger.LogInformation($"InitializeOpenVpnConfigsAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"InitializeOpenVpnConfigsAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }
            if (attempt < policy.MaxAttempts - 1)
            {
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
            }
            else
            {
                // When every attempt threw before getting a response, response is null. The
                // message then reads "HTTP 0" and StatusCode is null, so
                // HandleAndReportConfigError treats it in its default case. If an earlier attempt
                // did get a response, that earlier response supplies the status.
                var reason = response?.ReasonPhrase ?? string.Empty;
                var statusCode = response is not null ? (int)response.StatusCode : 0;
                var httpEx = new HttpRequestException($"HTTP {statusCode} {reason}".Trim(), null, response?.StatusCode);
                if (rawBody is not null) httpEx.Data["RawBody"] = rawBody;
                throw httpEx;
            }
        }
        if (!response.IsSuccessStatusCode)
        {
            var reason = response.ReasonPhrase ?? string.Empty;
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} {reason}", null, response.StatusCode) { Data = { ["RawBody"] = rawBody } };
        }

        // Both folders must exist before ExtractToFile writes into AppDataVersionFolder.
        EnsureDirectory();
        // A declared Content-Length above the limit is rejected before the body is read. The
        // actual byte count is checked again after reading, because the header may be missing.
        if (response.Content.Headers.ContentLength is > MaxConfigArchiveBytes)
        {
            throw new InvalidDataException("OpenVPN configuration archive is too large.");
        }
        var archiveBytes = await response.Content.ReadAsByteArrayAsync();
        if (archiveBytes.Length > MaxConfigArchiveBytes)
        {
            throw new InvalidDataException("OpenVPN configuration archive is too large.");
        }
        using var archiveStream = new MemoryStream(archiveBytes);
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);
        // An empty archive becomes InvalidOperationException, which HandleAndReportConfigError
        // shows as an unparseable response together with the raw body.
        if (!archive.Entries.Any())
        {
            throw new InvalidOperationException("Invalid OpenVPN config response.") { Data = { ["RawBody"] = rawBody } };
        }

        // Any failure while validating or extracting sends its own unzip-error status and is
        // rethrown. The code-change handler then also reports it through
        // HandleAndReportConfigError.
        try
        {
            if (archive.Entries.Count > MaxConfigArchiveEntries)
            {
                throw new InvalidDataException("OpenVPN configuration archive contains too many files.");
            }

            // Names are compared case-insensitively, so entries differing only in case collapse to
            // one recorded name.
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                // Name is the last path segment of the entry. An entry is accepted only if the
                // name is non-blank, equals Path.GetFileName of itself, ends in .crt or .key, and
                // its uncompressed Length is at most 2 MiB. A directory entry such as "certs/" has
                // an empty Name and is rejected. Entries are checked one at a time, so files
                // extracted before a rejected entry stay on disk, but the cache setting is not
                // written.
                var fileName = entry.Name;
                if (String.IsNullOrWhiteSpace(fileName)
                    || !String.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal)
                    || ((!fileName.EndsWith(CrtExtension, StringComparison.OrdinalIgnoreCase)
                            && !fileName.EndsWith(KeyExtension, StringComparison.OrdinalIgnoreCase))
                        || entry.Length > MaxConfigEntryBytes))
                {
                    throw new InvalidDataException($"Invalid OpenVPN configuration archive entry '{fileName}'.");
                }

                var destinationPath = Path.Combine(Constants.AppDataVersionFolder, fileName);
                // Existing files with the same name are overwritten.
                entry.ExtractToFile(destinationPath, true);
                fileNames.Add(fileName);
            }
            if (!String.IsNullOrWhiteSpace(code))
            {
                // The setting is replaced with a dictionary holding only the current code, so any
                // other code's cached list is dropped. The settings change is requested through a
                // message rather than written directly.
                var jsonDict = JsonSerializer.Serialize(new Dictionary<string, HashSet<string>> { { code, fileNames } });
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("OpenVpnConfigFileNamesJson", jsonDict));
            }
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, Application.Current.TryFindResource("ErrorUnzippingOpenVpnArchiveString")?.ToString() ?? string.Empty], true, ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName("/api/vpn_get_config.php")));
            _logger.LogError($"Error extracting OpenVPN config files. {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Precedence: Awg3 wins, then Awg2S4, then "1" when Awg2 is off, otherwise "3". Example:
    /// (false, false, true) returns "3"; (false, false, false) returns "1"; (true, true, true)
    /// returns Awg3ApiParam.
    /// </summary>
    internal static string GetAwgApiParam(bool hasAwg3, bool hasAwg2S4, bool hasAwg2)
    {
        if (hasAwg3)
        {
            return Awg3ApiParam;
        }
        if (hasAwg2S4)
        {
            return "4";
        }
        if (!hasAwg2)
        {
            return "1";
        }
        return "3";
    }

    /// <summary>
    /// Returns a WireGuard config file path for the server, reusing the file on disk when it still
    /// matches current settings. Otherwise it fetches a new config from the API, applies routing
    /// and DNS changes, and writes it. Every failure after input validation sends a Disconnected
    /// status message and is rethrown.
    /// </summary>
    public async Task<WireGuardConfig> PrepareWireGuardConfigAsync(Models.Server.Server server)
    {
        // The service is looked up under the WgForWindows name. A null server, missing Services,
        // or an absent key leaves service and ip null, which ValidateWireGuardInputs then rejects.
        var service = server?.Services?.TryGetValue(VpnProtocol.WgForWindows.ToString(), out var ws) == true ? ws : null;
        var ipForGreen = service?.Ip;

        var filePath = Path.Combine(Constants.AppDataVersionFolder, "beltetro.ellaLin.conf");

        var code = _authService.GetSelectedCode();
        var ip = ipForGreen;
        // Validation runs outside the try block below, so these NullReferenceExceptions reach the
        // caller without any status message.
        ValidateWireGuardInputs(code, ip, service);

        // Computed before the cache check because it is both part of the consistency test and a
        // form field for a new request.
        var awgParam = GetAwgApiParam(
            ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.Awg3),
            ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.Awg2S4),
            ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.Awg2));

        if (File.Exists(filePath))
        {
            var fileContent = await File.ReadAllTextAsync(filePath);
            // Only the first AllowedIPs line is captured. With no such line the value is empty,
            // and the bypass check then passes only when there are no protected hosts.
            var allowedIpsBlock = Regex.Match(fileContent, @"AllowedIPs\s*=\s*([^\r\n]+)").Groups[1].Value;

            var localEnabled = SettingsProvider.Instance.GetSetting<bool>("LocalNetworkEnabled", true);
            var hasCatchAll = Regex.IsMatch(fileContent, @"AllowedIPs\s*=\s*0\.0\.0\.0/0");
            var awgMatch = _configAwgParam == awgParam;
            var bypassProtectedHosts = VpnBypassProvider.GetForcedTunnelIpv4Hosts(
                ProviderLocator.VpnBypassProvider.VpnCp,
                ProviderLocator.VpnBypassProvider.Routes);
            var bypassPresent = bypassProtectedHosts.All(host => allowedIpsBlock.Contains(host + "/32", StringComparison.Ordinal));
            var expectedDns = ValidationHelper.GetEffectiveDnsServer(SettingsProvider.Instance.GetSetting<string>("DnsServer"), "1.1.1.1");
            var dnsMatch = Regex.Match(fileContent, @"^DNS\s*=\s*([^\r\n]+)", RegexOptions.Multiline);
            var dnsMatches = dnsMatch.Success && dnsMatch.Groups[1].Value.Trim() == expectedDns;
            var fileConsistent = (!localEnabled || !hasCatchAll) && awgMatch && bypassPresent
                && dnsMatches
                && Regex.IsMatch(fileContent, @"Endpoint\s*=\s*" + Regex.Escape(ipForGreen ?? "") + @":\d+");
            if (fileConsistent)
            {
                // Takes the first dotted IPv4 after "Address =", without any prefix length; an
                // empty match is passed as null.
                var endpointAddress = Regex.Match(fileContent, @"Address\s*=\s*(\d{1,3}(?:\.\d{1,3}){3})").Groups[1].Value;
                return new WireGuardConfig(
                    filePath,
                    string.IsNullOrEmpty(endpointAddress) ? null : endpointAddress,
                    VpnManager.Abstracts.Entities.VpnProtocol.WgForWindows,
                    AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
        }
        var formData = new Dictionary<string, string>
        {
            ["code"] = code!,
            ["server"] = ip!,
            ["awg"] = awgParam
        };

        var title = Application.Current.TryFindResource("VpnGetWgConfigApiFailedTitleString")?.ToString() ?? string.Empty;

        try
        {
            // The response is disposed through the discard using when the try block exits, on both
            // success and error.
            using var requestBuilder = _httpRequestBuilderFactory.Create();
            var response = await requestBuilder.Create().Post("/api/vpn_get_config_wg.php").WithFormDataBody(formData).SendAsync();
            using var _ = response;

            // The body is read before the status check so error replies can still be shown and
            // logged.
            var body = await ResponseParser.DeserializeToStringAsync(response) ?? string.Empty;

            // Sends a status with the HTTP code and a server-reply line, then throws. The
            // HttpRequestException handler below catches this same exception, because it has no
            // socket inner exception, and sends its own status before rethrowing.
            if (!response.IsSuccessStatusCode)
            {
                var err = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned error";
                var line1 = $"{err} {(int)response.StatusCode} {response.ReasonPhrase}";
                var line2 = BuildServerReplySecondLine(body);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, line1, line2], true, ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName("/api/vpn_get_config_wg.php"), $"{(int)response.StatusCode} {response.ReasonPhrase ?? string.Empty}".Trim(), "", ""));
                _logger.LogError($"WireGuard config HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Body snippet: {body.Substring(0, Math.Min(100, body.Length))}");
                throw new HttpRequestException(line1, null, response.StatusCode) { Data = { ["RawBody"] = body } };
            }

            // An empty body throws InvalidOperationException carrying RawBody; the
            // InvalidOperationException handler below catches it and posts a further status.
            if (string.IsNullOrWhiteSpace(body))
            {
                var emptyReply = Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString() ?? "Server returned empty reply";
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, emptyReply], true, ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName("/api/vpn_get_config_wg.php")));
                throw new InvalidOperationException("Empty WireGuard config response") { Data = { ["RawBody"] = body } };
            }

            // Minimal shape check: the body must contain an [Interface] section and an Endpoint
            // key.
            if (!body.Contains("[Interface]") || !body.Contains("Endpoint"))
            {
                var invalid = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
                var line2 = BuildServerReplySecondLine(body);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, invalid, line2], true, ErrorStatusType.None, true, ""));
                throw new InvalidOperationException("Invalid WireGuard config content") { Data = { ["RawBody"] = body } };
            }

            EnsureDirectory();

            // Routing rewrite: configured split-tunnel IPs take precedence; otherwise the bypass
            // form is applied when local networking is enabled, and the local-block form when it
            // is not.
            var localNetworkEnabled = SettingsProvider.Instance.GetSetting<bool>("LocalNetworkEnabled", true);
            if (ProviderLocator.SplitTunnelIpProvider.HasIpAddresses())
            {
                body = ProviderLocator.SplitTunnelIpProvider.ApplyToWireGuardConfig(body);
            }
            else if (localNetworkEnabled)
            {
                body = ProviderLocator.SplitTunnelIpProvider.ApplyWireGuardBypassConfig(body);
            }
            else
            {
                body = ProviderLocator.SplitTunnelIpProvider.ApplyWireGuardLocalBlockConfig(body);
            }

            var dnsServer = ValidationHelper.GetEffectiveDnsServer(SettingsProvider.Instance.GetSetting<string>("DnsServer"), "1.1.1.1");
            if (Regex.IsMatch(body, @"^DNS\s*=", RegexOptions.Multiline))
                body = Regex.Replace(body, @"^DNS\s*=\s*[^\r\n]*", $"DNS = {dnsServer}", RegexOptions.Multiline);
            else
                body = Regex.Replace(body, @"(^Address\s*=\s*[^\r\n]*)", $"$1\nDNS = {dnsServer}", RegexOptions.Multiline);

            await File.WriteAllTextAsync(filePath, body);
            // Recorded only after the write succeeds, so the awg check in the cache test matches
            // the file actually on disk.
            _configAwgParam = awgParam;

            // Logging only: captures the AllowedIPs value and whether H1, i1 or
            // HeaderProtectionKey keys appear, matched case-insensitively.
            var endpointMatch = Regex.Match(body, @"AllowedIPs\s*=\s*(.+)", RegexOptions.Multiline);
            var hasH = body.Contains("H1 =", StringComparison.OrdinalIgnoreCase);
            var hasI = body.Contains("i1 =", StringComparison.OrdinalIgnoreCase);
            var hasHpk = body.Contains("HeaderProtectionKey", StringComparison.OrdinalIgnoreCase);
            _logger.LogInformation($"AWG config: AllowedIPs={endpointMatch.Groups[1].Value.Trim()}, " +
                $"H1-H4={hasH}, i1={hasI}, HeaderProtectionKey={hasHpk}");

            var wgEndpointAddress = Regex.Match(body, @"Address\s*=\s*(\d{1,3}(?:\.\d{1,3}){3})").Groups[1].Value;
            return new WireGuardConfig(
                filePath,
                string.IsNullOrEmpty(wgEndpointAddress) ? null : wgEndpointAddress,
                VpnManager.Abstracts.Entities.VpnProtocol.WgForWindows,
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch (System.Security.Authentication.AuthenticationException ex)
        {
            // The catch order matters: the filtered HttpRequestException with a socket inner
            // exception must come before the plain HttpRequestException handler. Each handler
            // posts a Disconnected status and rethrows, so the caller still receives the original
            // exception.
            var tlsErrorPrefix = Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString() ?? "TLS error: ";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, tlsErrorPrefix + ServiceLocator.TextService.GetExceptionDisplayMessage(ex)], true, ErrorStatusType.None, true, ""));
            _logger.LogError("WireGuard TLS error: " + ex.Message);
            throw;
        }
        catch (TaskCanceledException ex)
        {
            // TaskCanceledException is handled separately from TimeoutException, and both show the
            // same timeout text.
            var timeout = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, timeout], true, ErrorStatusType.None, true, ""));
            _logger.LogError("WireGuard timeout (TaskCanceled): " + ex.Message);
            throw;
        }
        catch (TimeoutException ex)
        {
            var timeout = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, timeout], true, ErrorStatusType.None, true, ""));
            _logger.LogError("WireGuard timeout: " + ex.Message);
            throw;
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException se)
        {
            // Socket failures wrapped in HttpRequestException are classified the same way as bare
            // SocketExceptions; the serverReply element is discarded.
            var (errorMessage, _) = ClassifySocketError(se);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, errorMessage], true, ErrorStatusType.None, true, ""));
            _logger.LogError($"WireGuard socket (wrapped) error {se.SocketErrorCode}: {se.Message}");
            throw;
        }
        catch (System.Net.Sockets.SocketException se)
        {
            var (errorMessage, _) = ClassifySocketError(se);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, errorMessage], true, ErrorStatusType.None, true, ""));
            _logger.LogError($"WireGuard socket error {se.SocketErrorCode}: {se.Message}");
            throw;
        }
        catch (InvalidOperationException ex)
        {
            var invalid = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
            // RawBody is attached only by the empty-body and invalid-content throws above. Any
            // other InvalidOperationException yields an empty string, which
            // BuildServerReplySecondLine turns into the empty-reply text.
            var rawBodyStr = ex.Data["RawBody"] as string ?? string.Empty;
            var line2 = BuildServerReplySecondLine(rawBodyStr);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, invalid, line2], true, ErrorStatusType.None, true, ""));
            _logger.LogError("WireGuard invalid response: " + ex.Message);
            throw;
        }
        catch (HttpRequestException ex)
        {
            // Any HttpRequestException without a socket inner exception ends here, including the
            // one thrown above for an error status.
            var generic = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, generic + ServiceLocator.TextService.GetExceptionDisplayMessage(ex)], true, ErrorStatusType.None, true, ""));
            _logger.LogError("WireGuard HTTP request error: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            var generic = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, [title, generic + ServiceLocator.TextService.GetExceptionDisplayMessage(ex)], true, ErrorStatusType.None, true, ""));
            _logger.LogError("WireGuard unknown error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// The address the OpenVPN client will connect to: the server IP, or the proxy address when a
    /// proxy line was built.
    /// </summary>
    public string? LastOpenVpnEndpoint { get; private set; }

    /// <summary>
    /// Builds an OpenVPN config by filling template placeholders, optionally routing through an
    /// HTTP or SOCKS5 proxy, and returns the generated .ovpn path with certificate and key paths
    /// derived from the code.
    /// </summary>
    public OpenVpnConfig PrepareOpenVPNConfig(VpnProtocol protocol, Models.Server.Server server, string? proxyAddress = null)
    {
        var service = ValidateAndGetService(server, protocol);
        var code = _authService.GetSelectedCode() ?? throw new NullReferenceException("Code is null.");
        var obfuscation = GetOpenVpnObfuscation(service, protocol) ?? throw new InvalidOperationException("Failed to configure obfuscation.");
        var ip = ValidateServiceIp(service);
        var port = protocol == VpnProtocol.Tcp && ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.Wss)
            ? service.WssObfuscation?.Port ?? throw new NullReferenceException("WSS port is null.")
            : protocol == VpnProtocol.Udp && ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.Stealth)
                ? 443
            : service.Port ?? throw new NullReferenceException("Port is null.");
        var proxy = string.Empty;
        var proxyEndpoint = ip; // default endpoint is the VPN server itself
        var proxyEnabled = SettingsProvider.Instance.GetSetting<bool>("ProxyForOVpnEnabled");
        var proxyHost = SettingsProvider.Instance.GetSetting<string>("ProxyHost");
        // Proxy settings apply only when the proxy is enabled and a host is set.
        if (proxyEnabled && !String.IsNullOrWhiteSpace(proxyHost))
        {
            var proxyType = (ProxyType)SettingsProvider.Instance.GetSetting<byte>("ProxyType");
            var proxyPort = SettingsProvider.Instance.GetSetting<string>("ProxyPort");
            var proxyAuthentication = SettingsProvider.Instance.GetSetting<bool>("ProxyAuthenticationEnabled");
            var cred = String.Empty;
            if (proxyAuthentication)
            {
                // Returns an empty name when username or password is blank; cred then stays empty
                // and no file is tracked.
                var credentialFilename = CreateCredentialsFile();
                if (!String.IsNullOrEmpty(credentialFilename))
                {
                    _credentialFilenames.Add(credentialFilename);
                    // For HTTP, the credential file name and "basic" are appended to the
                    // http-proxy line; for SOCKS5, a separate socks-proxy-auth line is produced.
                    cred = proxyType switch
                    {
                        ProxyType.Http => $"{credentialFilename} basic",
                        ProxyType.Socks5 => $"socks-proxy-auth {credentialFilename}",
                        _ => String.Empty
                    };
                }
            }

            // A non-blank proxyAddress argument overrides the configured host, both in the
            // directive and as the recorded endpoint.
            var proxyAddr = String.IsNullOrWhiteSpace(proxyAddress) ? proxyHost : proxyAddress;
            // SOCKS5 is emitted only when the protocol is not TCP. For SOCKS5 over TCP or any
            // other proxy type, proxy stays empty and the endpoint stays the server IP.
            proxy = proxyType switch
            {
                ProxyType.Http => $"http-proxy {proxyAddr} {proxyPort} {cred}",
                ProxyType.Socks5 when protocol != VpnProtocol.Tcp => $"socks-proxy {proxyAddr} {proxyPort}\n{cred}",
                _ => proxy
            };

            if (!String.IsNullOrEmpty(proxy))
            {
                proxyEndpoint = proxyAddr; // endpoint is the proxy host when proxy is active
            }
        }

        LastOpenVpnEndpoint = proxyEndpoint;
        // The enum name has underscores turned into hyphens before use, e.g. a name X_Y becomes
        // "data-ciphers X-Y".
        var encryption = (Encryption)SettingsProvider.Instance.GetSetting<byte>("Encryption");
        var dnsOvpn = ValidationHelper.GetEffectiveDnsServer(SettingsProvider.Instance.GetSetting<string>("DnsServer"), "1.1.1.1");
        var variables = new Dictionary<string, string>
        {
            { "%IP_ADDR%", ip },
            { "%PORT%", port.ToString() },
            { "%PROTO%", protocol == VpnProtocol.Udp ? "udp\nexplicit-exit-notify 3" : "tcp" },
            { "%CODE%", code },
            { "%CIPHER%", GetEncryption(encryption.ToString().Replace('_', '-')) },
            { "%OBFUSCATION%", obfuscation },
            { "%PROXY%", proxy },
            { "%DNS_ADDR%", dnsOvpn },
        };
        EnsureDirectory();

        // The certificate and key paths are built from the code and the fixed CA name; their
        // existence is not checked here.
        return new OpenVpnConfig(
            new OpenVpnConfigFiles(
                CreateConfig(variables),
                Path.Combine(Constants.AppDataVersionFolder, $"in_{code}{CrtExtension}"),
                Path.Combine(Constants.AppDataVersionFolder, "in_ca.crt"),
                Path.Combine(Constants.AppDataVersionFolder, $"in_{code}{KeyExtension}")),
            null,
            null,
            "beltetro.name VPN 3.0 OpenVPN Adapter"
        );
    }

    /// <summary>
    /// Creates AppDataFolder and AppDataVersionFolder when either is absent.
    /// </summary>
    private void EnsureDirectory()
    {
        if (!Directory.Exists(Constants.AppDataFolder))
        {
            Directory.CreateDirectory(Constants.AppDataFolder);
        }
        if (!Directory.Exists(Constants.AppDataVersionFolder))
        {
            Directory.CreateDirectory(Constants.AppDataVersionFolder);
        }
    }

    /// <summary>
    /// Reads the template from the OpenVPN folder under the base directory and replaces every
    /// occurrence of each placeholder. It then lets the split-tunnel provider edit the text and
    /// writes it to a new randomly named .ovpn file, returning its full path. Each call creates
    /// another file.
    /// </summary>
    private string CreateConfig(Dictionary<string, string> variables)
    {
        var tempConfigFileName = Path.GetRandomFileName().Replace(".", "") + ".ovpn";
        var fileName = Path.Combine(Constants.AppDataVersionFolder, tempConfigFileName);
        var template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN", "template_config.ovpn");

        using (StreamReader reader = new StreamReader(template))
        {
            using (StreamWriter writer = new StreamWriter(fileName, false))
            {
                var config = reader.ReadToEnd();
                foreach (var variable in variables)
                {
                    config = config.Replace(variable.Key, variable.Value);
                }

                config = ProviderLocator.SplitTunnelIpProvider.ApplyToOpenVpnConfig(config);
                writer.Write(config);
            }
        }

        return fileName;
    }

    /// <summary>
    /// Writes the username and password on two lines joined by "\n" to a randomly named file
    /// without an extension. It returns only the name, which callers combine with
    /// AppDataVersionFolder when deleting.
    /// </summary>
    private string CreateCredentialsFile()
    {
        var username = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationUsername");
        var password = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationPassword");

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return string.Empty;
        }

        var credentialFilename = Path.GetRandomFileName().Replace(".", "");
        using (var writer = new StreamWriter(Path.Combine(Constants.AppDataVersionFolder, credentialFilename), false))
        {
            writer.Write($"{username}\n{password}");
            return credentialFilename;
        }
    }

    /// <summary>
    /// A blank name yields an empty string, so the %CIPHER% placeholder is removed from the
    /// template.
    /// </summary>
    private string GetEncryption(string encryption)
    {
        return !String.IsNullOrWhiteSpace(encryption) ? $"data-ciphers {encryption}" : "";
    }

    private string GetOpenVpnObfuscation(beltetro.ellaLin.Models.Service service, VpnProtocol protocol)
    {
        if (!Constants.SupportedObfuscations.TryGetValue(protocol, out var obfuscationsList))
        {
            return String.Empty;
        }
        var sb = new StringBuilder();
        var isObfuscationSet = false;
        var padding = SettingsProvider.Instance.GetSetting<short>("MaxPadding");

        if (IsObfuscationSupported(VpnObfuscation.TlsCrypt, obfuscationsList))
        {
            sb.Append($"<tls-crypt>\r\n-----BEGIN OpenVPN Static key V1-----\r\n{service.Tls}\r\n-----END OpenVPN Static key V1-----\r\n</tls-crypt>\n");
            isObfuscationSet = true;
        }
        else if (IsObfuscationSupported(VpnObfuscation.TlsCryptV2, obfuscationsList))
        {
            sb.Append($"<tls-crypt-v2>\r\n-----BEGIN OpenVPN tls-crypt-v2 client key-----\r\n{service.TlsV2}\r\n-----END OpenVPN tls-crypt-v2 client key-----\r\n</tls-crypt-v2>\n");
            isObfuscationSet = true;
        }

        if (IsObfuscationSupported(VpnObfuscation.XorPatch, obfuscationsList))
        {
            if (isObfuscationSet)
            {
                sb.Append('\n');
            }
            sb.Append("obfuscate YOUR_OBFUSCATION_KEY\n");
            isObfuscationSet = true;
        }
        else if (IsObfuscationSupported(VpnObfuscation.XorPatchV2, obfuscationsList))
        {
            // The v2 XOR option is emitted only when the service has a key, and it uses the
            // MaxPadding setting as the padding value.
            if (service.Obfuscation?.Key != null)
            {
                if (isObfuscationSet)
                {
                    sb.Append('\n');
                }
                sb.Append($"obfuscate-udp {service.Obfuscation.Key} {padding}");
                isObfuscationSet = true;
            }
        }

        if (IsObfuscationSupported(VpnObfuscation.Wss, obfuscationsList))
        {
            if (isObfuscationSet)
            {
                sb.Append('\n');
            }
            sb.Append($"wss-proxy {service.WssObfuscation?.Host} {service.WssObfuscation?.Url}\n");
            sb.Append($"wss-proxy-sni {service.WssObfuscation?.Sni}");
            if (service.WssObfuscation?.SelfSigned ?? false)
            {
                sb.Append("\nwss-proxy-allow-self-signed-cert");
            }
            isObfuscationSet = true;
        }
        
        if (!isObfuscationSet)
        {
            return String.Empty;
        }
        return sb.ToString();
    }

    private bool IsObfuscationSupported(VpnObfuscation obfuscation, HashSet<string> obfuscationsList)
    {
        return ProviderLocator.ObfuscationProvider.AnyObfuscation(obfuscation) && obfuscationsList.Contains(obfuscation.ToString());
    }

    /// <summary>
    /// Credential files are deleted once the displayed state is Connected or Disconnected. Delete
    /// errors are ignored, and the list is cleared anyway, so a file that could not be deleted is
    /// no longer tracked.
    /// </summary>
    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        if (message.NewState is (VpnManager.Abstracts.Entities.VpnState.Connected or VpnManager.Abstracts.Entities.VpnState.Disconnected))
        {
            foreach (var filename in _credentialFilenames)
            {
                var fullPath = Path.Combine(Constants.AppDataVersionFolder, filename);
                if (File.Exists(fullPath))
                {
                    try { File.Delete(fullPath); } catch { /* ignore */ }
                }
            }
            _credentialFilenames.Clear();
        }
    }

    /// <summary>
    /// Maps a config-download exception to a status message, clears readiness and sends
    /// ConfigsReadyMessage(false). The case order matters: an HttpRequestException with a non-null,
    /// non-OK status is matched before socket causes. One with a null status and no socket inner
    /// exception, such as the "HTTP 0" retry failure, falls to the default case.
    /// </summary>
    private void HandleAndReportConfigError(string title, Exception ex, string endpoint = "", bool suppressModal = false)
    {
        string userFriendlyMessage;
        string? serverReply = null;

        switch (ex)
        {
            case System.Security.Authentication.AuthenticationException authEx:
                var tlsErrorPrefix = Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString() ?? "TLS error: ";
                userFriendlyMessage = tlsErrorPrefix + authEx.Message;
                break;
            case TaskCanceledException or TimeoutException:
                userFriendlyMessage = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
                break;
            case HttpRequestException { StatusCode: not (HttpStatusCode.OK or null) } httpEx:
                {
                    var reason = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned error";
                    // Shows both the numeric code and the enum name, e.g. "Server returned error
                    // 503 ServiceUnavailable".
                    userFriendlyMessage = $"{reason} {(int?)httpEx.StatusCode} {httpEx.StatusCode}";
                    var serverReplyBody = httpEx.Data["RawBody"] as string ?? string.Empty;
                    serverReply = BuildServerReplySecondLine(serverReplyBody);
                    break;
                }
            case HttpRequestException { InnerException: System.Net.Sockets.SocketException se }:
                (userFriendlyMessage, _) = ClassifySocketError(se);
                break;
            case System.Net.Sockets.SocketException se:
                (userFriendlyMessage, _) = ClassifySocketError(se);
                break;
            case InvalidOperationException invEx:
                userFriendlyMessage = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
                var body = invEx.Data["RawBody"] as string ?? string.Empty;
                serverReply = BuildServerReplySecondLine(body);
                break;
            default:
                userFriendlyMessage = (Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ") + ex.Message;
                var bodyFromData = ex.Data["RawBody"] as string ?? string.Empty;
                if (!String.IsNullOrEmpty(bodyFromData))
                    serverReply = BuildServerReplySecondLine(bodyFromData);
                break;
        }

        // suppressModal skips only the status message; IsReady and ConfigsReadyMessage(false) are
        // updated in every case.
        if (!suppressModal)
        {
            var context = WeakReferenceMessenger.Default;
            context.Send(new StatusChangedMessage(StatusType.Disconnected, ProgressStatusType.Indeterminate, serverReply != null ? [title, userFriendlyMessage, serverReply] : [title, userFriendlyMessage], true, ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint)));
        }

        IsReady = false;
        _logger.LogError("Error initializing VPN configs after code change: " + ex.Message);
        WeakReferenceMessenger.Default.Send(new ConfigsReadyMessage(false));
    }

    /// <summary>
    /// HostNotFound and TryAgain map to the DNS text and ConnectionReset to the reset text, each
    /// falling back to the exception's display message when the resource is missing. Any other code
    /// gets the generic prefix plus the message. The second tuple element is null for every result.
    /// </summary>
    private (string errorMessage, string? serverReply) ClassifySocketError(System.Net.Sockets.SocketException se)
    {
        var dnsError = Application.Current.TryFindResource("DnsResolveErrorString")?.ToString();
        var connReset = Application.Current.TryFindResource("ConnectionResetErrorString")?.ToString();
        var generic = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ";
        return se.SocketErrorCode switch
        {
            System.Net.Sockets.SocketError.HostNotFound => (dnsError ?? ServiceLocator.TextService.GetExceptionDisplayMessage(se), null),
            System.Net.Sockets.SocketError.TryAgain => (dnsError ?? ServiceLocator.TextService.GetExceptionDisplayMessage(se), null),
            System.Net.Sockets.SocketError.ConnectionReset => (connReset ?? ServiceLocator.TextService.GetExceptionDisplayMessage(se), null),
            _ => (generic + ServiceLocator.TextService.GetExceptionDisplayMessage(se), null)
        };
    }

    /// <summary>
    /// Blank input gives the empty-reply text. An HTML page returns its title alone, cut to 200
    /// characters. Otherwise the first non-empty line is cut to 100 characters and prefixed with
    /// the reply label. Example: "Forbidden\r\ndetails" gives "Server reply: Forbidden".
    /// </summary>
    private string BuildServerReplySecondLine(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString() ?? "Server returned empty reply";
        }
        // Any failure while matching the title is swallowed so the first-line fallback still runs.
        try
        {
            var titleMatch = Regex.Match(body, @"<title\s*>\s*(.*?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (titleMatch.Success)
            {
                var title = titleMatch.Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(title))
                {
                    return title.Length > 200 ? title.Substring(0, 200) : title;
                }
            }
        }
        catch (Exception)
        {
        }

        string first = body.Split(new[]
                {
                    '\r',
                    '\n'
                }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? body.Trim();
        if (first.Length > 100)
        {
            first = first.Substring(0, 100);
        }
        return (Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply") + ": " + first;
    }

    /// <summary>
    /// Clearing the cached file list makes the next InitializeOpenVpnConfigsAsync download again;
    /// files already on disk are left in place.
    /// </summary>
    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        if (message.CurrentState is AuthState.Disconnected or AuthState.InvalidCode)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("OpenVpnConfigFileNamesJson", string.Empty));
        }
    }

    /// <summary>
    /// Looks up the service by the protocol's enum name; a missing entry or a null value throws
    /// InvalidOperationException.
    /// </summary>
    internal static Service ValidateAndGetService(Models.Server.Server server, VpnProtocol protocol)
    {
        if (server.Services?.TryGetValue(protocol.ToString(), out var service) == true && service is not null)
            return service;

        throw new InvalidOperationException($"Service for protocol {protocol} is unavailable.");
    }

    internal static string ValidateServiceIp(Service service)
    {
        return service.Ip ?? throw new NullReferenceException("IP is null.");
    }

    /// <summary>
    /// Checks run in order (code, then ip, then service), and the first failure is the one thrown.
    /// </summary>
    internal static void ValidateWireGuardInputs(string? code, string? ip, Service? service)
    {
        if (String.IsNullOrWhiteSpace(code))
            throw new NullReferenceException("Code is null or empty.");
        if (String.IsNullOrWhiteSpace(ip))
            throw new NullReferenceException("IP is null or empty.");
        if (service is null)
            throw new NullReferenceException("Service is null.");
    }
}

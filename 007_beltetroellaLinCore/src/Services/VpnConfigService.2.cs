/*
 * Fetches and caches the OpenVPN certificate archive for the selected code, and builds or reuses
 * the AmneziaWG config file for a chosen server. A change of the active code starts a background
 * call to InitializeOpenVpnConfigsAsync; success sets IsReady and raises ConfigsReadyMessage and
 * ConfigsReady, while failure goes through HandleAndReportConfigError. Failures in both fetch
 * paths become StatusChangedMessage lines whose wording is chosen by exception type, socket error
 * code and saved reply body. The OpenVPN file list is kept per code as JSON under the
 * "OpenVpnConfigFileNamesJson" key and is cleared when the auth state becomes Ready or
 * Unauthorized. A disconnect deletes the proxy credentials file named by _lastCredentialsFilename,
 * when that name is set.
 */
using System.Text;
using System.Text.RegularExpressions;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using CommunityToolkit.Mvvm.Messaging;
using VpnManager.Abstracts.Entities;
using VpnManager.WireGuard.Infrastructure;
using beltetro.ellaLin.Helpers;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Core.Services;

public class VpnConfigService : IVpnConfigService
{
    /// <summary>
    /// These three dependencies are resolved from ServiceLocator once, when the instance is built,
    /// and are not re-read afterwards.
    /// </summary>
    private readonly ILogger _logger = ServiceLocator.Logger;
    private readonly IAuthService _authService = ServiceLocator.AuthService;
    private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;

    public VpnConfigService()
    {
        // Each ActiveCodeChanged event schedules a fresh OpenVPN config load, so every code switch
        // re-runs the cache check and, when that fails, the download.
        _authService.ActiveCodeChanged += (s, e) =>
        {
            // Read before Task.Run so the value reflects the moment the event fired, not when the
            // task starts. It is passed as suppressModal, so a failed initial startup load is
            // logged and signalled but shows no error status.
            var isStartupLoad = _authService.IsInitialStartupLoad;
            // Fire-and-forget: the handler returns at once, and every exception is caught inside
            // the task, so none escapes into the discarded Task.
            _ = Task.Run(async () =>
            {
                // Resolved before the try block so the catch can use it as the first status line.
                var title = Application.Current.TryFindResource("VpnGenConfigApiFailedTitleString")?.ToString() ?? string.Empty;
                try
                {
                    IsReady = false;

                    WeakReferenceMessenger.Default.Send(
                        new StatusChangedMessage(StatusType.Status, ProgressStatusType.None,
                            [Application.Current.TryFindResource("GettingOpenVpnCertificatesAndDownloadServerListString")?.ToString() ?? string.Empty], isStartup: true, isNeedRetry: true));

                    // Returns without a request when all cached files for the code exist, so
                    // readiness is signalled almost at once in that case.
                    await InitializeOpenVpnConfigsAsync();

                    IsReady = true;
                    // Success is announced both by message and by event; the failure path only
                    // sends ConfigsReadyMessage(false) and does not raise ConfigsReady.
                    WeakReferenceMessenger.Default.Send(new ConfigsReadyMessage(true));
                    
                    ConfigsReady?.Invoke(this, true);
                }
                catch (Exception ex)
                {
                    HandleAndReportConfigError(title, ex, "/api/vpn_get_config.php", isStartupLoad);
                }
            });
            
            // Runs on the raising thread right after the task is queued, not after it finishes, so
            // the task's own IsReady assignments are not ordered against it.
            IsReady = false;
        };
        // WeakReferenceMessenger.Register throws when the same recipient is already registered for
        // a message type, so each registration is guarded by IsRegistered.
        if (!WeakReferenceMessenger.Default.IsRegistered<DisplayedVpnStateChangedMessage>(this))
            WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        if (!WeakReferenceMessenger.Default.IsRegistered<AuthStateChangedMessage>(this))
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
    }

    public event EventHandler<bool>? ConfigsReady;
    /// <summary>
    /// Bare file name, relative to AppDataVersionFolder, of the proxy credentials file that is
    /// deleted on disconnect; empty means there is nothing to delete.
    /// </summary>
    private string _lastCredentialsFilename = string.Empty;

    private const string WindowsConfigPath = "windows/config";
    private const string CrtExtension = ".crt";
    private const string KeyExtension = ".key";
    public bool IsReady { get; private set; }

    /// <summary>
    /// Either confirms that every cached archive file for the selected code is on disk, or
    /// downloads the zip with retries, extracts it flat into AppDataVersionFolder and sends the new
    /// file list for the code. Failures throw; the status is reported by the caller, except
    /// extraction errors, which are reported here too.
    /// </summary>
    public async Task InitializeOpenVpnConfigsAsync()
    {
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentNullException(code, "Code is null or empty");
            
        // The JSON maps each code to its set of extracted file names, for example
        // {"X1":["ca.crt","client.key"]}; only the entry for the current code is consulted.
        var cachedJson = SettingsProvider.Instance.GetSetting<string>("OpenVpnConfigFileNamesJson");
        var hasConfigs = false;

        if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(cachedJson))
        {

            var cachedFileNamesForCode = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, HashSet<string>>>(cachedJson)
                ?.GetValueOrDefault(code);

            if (cachedFileNamesForCode is { })
            {
                // All returns true for an empty set, so a code entry with no file names counts as
                // fully cached.
                hasConfigs = cachedFileNamesForCode.Select(fileName => System.IO.Path.Combine(Constants.AppDataVersionFolder, fileName)).All(System.IO.File.Exists);
            }
        }

        if (hasConfigs)
            return;

        // Only the code varies; the other two form fields are fixed for every request.
        var formData = new Dictionary<string, string>
        {
            { "code", code },
            { "os", "onlycert" },
            { "tls_crypt", "2" }
        };

        var title = Application.Current.TryFindResource("VpnGenConfigApiFailedTitleString")?.ToString() ?? string.Empty;

        // The policy gives the attempt count, and the provider turns it into a per-attempt timeout
        // and a delay between attempts.
        var policy = RetryTimeoutProvider.Init;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
        HttpResponseMessage? response = null;
        string? rawBody = null;

        // Success breaks out; a failed attempt waits and retries, except the last, which throws.
        // With MaxAttempts = 3, attempts 0 and 1 are each followed by a delay, and a failure on
        // attempt 2 throws, for example "HTTP 503 Service Unavailable".
        for (int attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            try
            {
                // A new builder is made and disposed for every attempt, so no request state
                // carries over between tries.
                using var requestBuilder = _httpRequestBuilderFactory.Create();
                var timeout = timeoutProvider.GetTimeout(policy, attempt);

                response = await requestBuilder
                    .Create()
                    .SetTimeout(timeout)
                    .Post("/api/vpn_get_config.php")
                    .WithFormDataBody(formData)
                    .SendAsync();

                // The body is read before the status check so a failed reply's text can be
                // attached to the exception as RawBody.
                rawBody = await ResponseParser.DeserializeToStringAsync(response) ?? string.Empty;
                
                if (response.IsSuccessStatusCode)
                    break;

                ServiceLocator.Logger.LogInformation($"InitializeOpenVpnConfigsAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                // Swallowed so the loop can retry. response and rawBody keep their values from any
                // earlier attempt, so the final exception may describe that attempt's reply.
                ServiceLocator.Logger.LogError($"InitializeOpenVpnConfigsAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }

            if (attempt < policy.MaxAttempts - 1)
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
            else
            {
                var reason = response?.ReasonPhrase ?? string.Empty;
                // 0 stands for "no reply at all" when every attempt threw before a response
                // arrived, which gives the message "HTTP 0" after Trim removes the trailing space
                // left by an empty reason.
                var statusCode = response != null ? (int)response.StatusCode : 0;
                var ex = new HttpRequestException($"HTTP {statusCode} {reason}".Trim(), inner: null, statusCode: response?.StatusCode);
                if (rawBody != null) ex.Data["RawBody"] = rawBody;
                throw ex;
            }
        }

        // Reached only through the break, which requires a success status, so this check mirrors
        // the loop's condition.
        if (!response.IsSuccessStatusCode)
        {
            var reason = response.ReasonPhrase ?? string.Empty;
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} {reason}", inner: null, statusCode: response.StatusCode)
            {
                Data = { ["RawBody"] = rawBody! }
            };
        }

        // Both folders must exist before ExtractToFile writes into them.
        EnsureDirectory();

        // The whole archive is buffered in memory; ZipArchive throws InvalidDataException when the
        // body is not a valid zip, and that exception propagates from here.
        using var memoryStream = new MemoryStream(await response.Content.ReadAsByteArrayAsync());
        using var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Read);

        // An empty archive becomes an InvalidOperationException carrying the body, which
        // HandleAndReportConfigError shows as a "can't parse" line followed by the reply summary.
        if (!archive.Entries.Any())
        {
            throw new InvalidOperationException("Invalid OpenVPN config response.")
            {
                Data = { ["RawBody"] = rawBody! }
            };
        }

        try
        {
            // Case-insensitive, so names differing only by case are recorded once, matching a file
            // system that treats them as one file.
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in archive.Entries)
            {
                // entry.Name drops any folder part, so entries from different archive folders land
                // in one directory and a later entry with the same name overwrites an earlier one.
                var path = System.IO.Path.Combine(Constants.AppDataVersionFolder, entry.Name);
                entry.ExtractToFile(path, overwrite: true);
                var fileName = System.IO.Path.GetFileName(path);
                fileNames.Add(fileName);
            }
            
            if (!string.IsNullOrWhiteSpace(code))
            {
                // The serialized dictionary holds only the current code, so entries stored for
                // other codes are not carried into the JSON that is sent.
                var json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, HashSet<string>> { { code, fileNames } });
                
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("OpenVpnConfigFileNamesJson", json));
            }
        }
        catch (Exception e)
        {
            // Reported here and rethrown; when the constructor's code-change handler is the
            // caller, its catch reports the same failure again through HandleAndReportConfigError.
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, Application.Current.TryFindResource("ErrorUnzippingOpenVpnArchiveString")?.ToString() ?? string.Empty],
                isStartup: true, hostAndResponseString: ApiEndpointFriendlyNames.GetFriendlyName("/api/vpn_get_config.php")));
            _logger.LogError("Error extracting OpenVPN config files. " + e.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns a WireGuardConfig that points at a single fixed file path. The stored file is reused
    /// when it still matches the current settings and server; otherwise a new one is fetched, its
    /// routes are adjusted and it is written to that path. Every failure is reported as a status
    /// message and rethrown.
    /// </summary>
    public async Task<WireGuardConfig> PrepareWireGuardConfigAsync(Server server)
    {
        // A null server or a null Services map yields a null service, and therefore a null IP,
        // through the null-conditional chain.
        var service = server?.Services?[VpnProtocol.WireGuard.ToString()];
        var ip = service?.Ip;
        var code = _authService.GetSelectedCode();
        var configPath = System.IO.Path.Combine(Constants.AppDataVersionFolder, "beltetro.ellaLin.conf");

        // The code is checked before the IP, so a missing code is reported even when the server is
        // also missing.
        if (string.IsNullOrWhiteSpace(code))
            throw new NullReferenceException("Code is null or empty.");
        if (string.IsNullOrWhiteSpace(ip))
            throw new NullReferenceException("IP is null or empty.");
        if (service is null)
            throw new NullReferenceException("Service is null.");

        // Reuse the stored config while it still fits the current settings and server.
        if (System.IO.File.Exists(configPath))
        {
            var existingConfig = await System.IO.File.ReadAllTextAsync(configPath);
            var localNetworkEnabled = SettingsProvider.Instance.GetSetting<bool>("LocalNetworkEnabled", true);
            var routesAllTraffic = Regex.IsMatch(existingConfig, @"AllowedIPs\s*=\s*0\.0\.0\.0/0");
            // The AWG parameter keys are detected with one exact space before "=",
            // case-insensitively; a file written as "H1=" would not count as having them.
            var hasAwgKeys = existingConfig.Contains("H1 =", StringComparison.OrdinalIgnoreCase) || existingConfig.Contains("i1 =", StringComparison.OrdinalIgnoreCase);
            var awgRequested = ProviderLocator.ObfuscationProvider.AnyObfuscation(new[] { VpnObfuscation.AmneziaWg, VpnObfuscation.AmneziaWg2 });
            var obfuscationMatches = hasAwgKeys == awgRequested;
            var forcedHosts = VpnBypassProvider.GetForcedTunnelIpv4Hosts(ProviderLocator.VpnBypassProvider.VpnCp, ProviderLocator.VpnBypassProvider.Routes);
            // Only the value of the first AllowedIPs line is captured; the empty string results
            // when no such line exists.
            var allowedIpsBlock = Regex.Match(existingConfig, @"AllowedIPs\s*=\s*([^\r\n]+)").Groups[1].Value;
            var forcedHostsTunneled = forcedHosts.All(host => allowedIpsBlock.Contains(host + "/32", StringComparison.Ordinal));

            // Regex.Escape makes the dots in the IP literal, and any port number is accepted after
            // the colon.
            if (localNetworkEnabled && !routesAllTraffic && obfuscationMatches && forcedHostsTunneled
                && Regex.IsMatch(existingConfig, @"Endpoint\s*=\s*" + Regex.Escape(ip) + @":\d+"))
            {
                // Takes the first dotted IPv4 after "Address ="; a config without one returns null
                // as the address.
                var existingAddress = Regex.Match(existingConfig, @"Address\s*=\s*(\d{1,3}(?:\.\d{1,3}){3})").Groups[1].Value;
                return new WireGuardConfig(configPath, string.IsNullOrEmpty(existingAddress) ? null : existingAddress,
                    VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG,
                    AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            }
        }

        // AmneziaWg2 takes precedence: "4" when it is enabled, else "3" for AmneziaWg, else "1".
        var awgLevel = ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.AmneziaWg2) ? "4"
            : ProviderLocator.ObfuscationProvider.AnyObfuscation(VpnObfuscation.AmneziaWg) ? "3" : "1";

        var formData = new Dictionary<string, string>
        {
            ["code"] = code,
            ["server"] = ip,
            ["awg"] = awgLevel
        };

        var title = Application.Current.TryFindResource("VpnGetWgConfigApiFailedTitleString")?.ToString() ?? string.Empty;

        // Each catch below sends its own status lines and rethrows, so the caller still sees the
        // original exception.
        try
        {
            // A single attempt with no retry loop and no explicit timeout; the response is
            // disposed when the try block ends.
            using var response = await _httpRequestBuilderFactory.Create()
                .Create()
                .Post("/api/vpn_get_config_wg.php")
                .WithFormDataBody(formData)
                .SendAsync();

            var rawBody = await ResponseParser.DeserializeToStringAsync(response) ?? string.Empty;

            // The HttpRequestException thrown here has no inner exception, so it is caught by the
            // general HttpRequestException handler below, which sends a second status message.
            if (!response.IsSuccessStatusCode)
            {
                var apiReply = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned error";
                var errorLine = $"{apiReply} {(int)response.StatusCode} {response.ReasonPhrase}";
                var replyLine = BuildServerReplySecondLine(rawBody);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                    [title, errorLine, replyLine], true, ErrorStatusType.None, true,
                    ApiEndpointFriendlyNames.GetFriendlyName("/api/vpn_get_config_wg.php"),
                    $"{(int)response.StatusCode} {response.ReasonPhrase ?? string.Empty}".Trim()));
                // At most 100 characters of the body are logged; Math.Min keeps Substring in range
                // for shorter bodies.
                _logger.LogError($"WireGuard config HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Body snippet: {rawBody.Substring(0, Math.Min(100, rawBody.Length))}");
                throw new HttpRequestException(errorLine, inner: null, statusCode: response.StatusCode)
                {
                    Data = { ["RawBody"] = rawBody }
                };
            }

            // The InvalidOperationException thrown here is caught by the handler below, which
            // sends another status whose reply line is the empty-reply text.
            if (string.IsNullOrWhiteSpace(rawBody))
            {
                var emptyReply = Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString() ?? "Server returned empty reply";
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                    [title, emptyReply],
                    isStartup: true, hostAndResponseString: ApiEndpointFriendlyNames.GetFriendlyName("/api/vpn_get_config_wg.php")));
                throw new InvalidOperationException("Empty WireGuard config response")
                {
                    Data = { ["RawBody"] = rawBody }
                };
            }

            // A minimal, case-sensitive sanity check: both markers must appear somewhere in the
            // body, not necessarily in their proper sections.
            if (!rawBody.Contains("[Interface]") || !rawBody.Contains("Endpoint"))
            {
                var cantParse = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
                var replyLine = BuildServerReplySecondLine(rawBody);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                    [title, cantParse, replyLine], isStartup: true));
                throw new InvalidOperationException("Invalid WireGuard config content")
                {
                    Data = { ["RawBody"] = rawBody }
                };
            }

            EnsureDirectory();

            // Precedence: a split-tunnel IP list wins; otherwise the local network setting picks
            // between the bypass and the local block rewrite. Only the bypass result can be reused
            // later, since reuse requires the setting to be on.
            var localNetworkEnabled = SettingsProvider.Instance.GetSetting<bool>("LocalNetworkEnabled", true);
            if (ProviderLocator.SplitTunnelIpProvider.HasIpAddresses())
                rawBody = ProviderLocator.SplitTunnelIpProvider.ApplyToWireGuardConfig(rawBody);
            else if (localNetworkEnabled)
                rawBody = ProviderLocator.SplitTunnelIpProvider.ApplyWireGuardBypassConfig(rawBody);
            else
                rawBody = ProviderLocator.SplitTunnelIpProvider.ApplyWireGuardLocalBlockConfig(rawBody);

            // Overwrites the same file that the reuse check at the top reads on the next call.
            await System.IO.File.WriteAllTextAsync(configPath, rawBody);

            // With Multiline, "." stops at the line break but can include a trailing carriage
            // return, which Trim removes before logging.
            var allowedIps = Regex.Match(rawBody, @"AllowedIPs\s*=\s*(.+)", RegexOptions.Multiline);
            var hasH1 = rawBody.Contains("H1 =", StringComparison.OrdinalIgnoreCase);
            var hasI1 = rawBody.Contains("i1 =", StringComparison.OrdinalIgnoreCase);
            _logger.LogInformation($"AWG config: AllowedIPs={allowedIps.Groups[1].Value.Trim()}, " + $"AWG2.0 keys: H1-H4={hasH1}, i1={hasI1}");

            // Parsed from the rewritten text, so the address reflects the final file content.
            var address = Regex.Match(rawBody, @"Address\s*=\s*(\d{1,3}(?:\.\d{1,3}){3})").Groups[1].Value;
            return new WireGuardConfig(configPath, string.IsNullOrEmpty(address) ? null : address,
                VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG,
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        }
        catch (System.Security.Authentication.AuthenticationException ex)
        {
            var prefix = Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString() ?? "TLS error: ";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, prefix + ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200)], isStartup: true));
            _logger.LogError("WireGuard TLS error: " + ex.Message);
            throw;
        }
        catch (TaskCanceledException ex)
        {
            var timeoutLine = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, timeoutLine], isStartup: true));
            _logger.LogError("WireGuard timeout (TaskCanceled): " + ex.Message);
            throw;
        }
        catch (TimeoutException ex)
        {
            var timeoutLine = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, timeoutLine], isStartup: true));
            _logger.LogError("WireGuard timeout: " + ex.Message);
            throw;
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException socketException)
        {
            // Only the primary line is used; ClassifySocketError returns null as the secondary
            // line in every branch.
            var socketLine = ClassifySocketError(socketException).primary;
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, socketLine], isStartup: true));
            _logger.LogError($"WireGuard socket (wrapped) error {socketException.SocketErrorCode}: {socketException.Message}");
            throw;
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            var socketLine = ClassifySocketError(ex).primary;
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, socketLine], isStartup: true));
            _logger.LogError($"WireGuard socket error {ex.SocketErrorCode}: {ex.Message}");
            throw;
        }
        catch (InvalidOperationException ex)
        {
            var cantParse = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
            // RawBody is present only when the exception was thrown in this method with a body;
            // otherwise the empty string gives the empty-reply line.
            var body = ex.Data["RawBody"] as string ?? string.Empty;
            var replyLine = BuildServerReplySecondLine(body);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, cantParse, replyLine], isStartup: true));
            _logger.LogError("WireGuard invalid response: " + ex.Message);
            throw;
        }
        catch (HttpRequestException ex)
        {
            var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, prefix + ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200)], isStartup: true));
            _logger.LogError("WireGuard HTTP request error: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server: ";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
                [title, prefix + ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200)], isStartup: true));
            _logger.LogError("WireGuard unknown error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Creates the parent data folder first, then the versioned folder inside it; existing folders
    /// are left as they are.
    /// </summary>
    private void EnsureDirectory()
    {
        if (!System.IO.Directory.Exists(Constants.AppDataFolder))
            System.IO.Directory.CreateDirectory(Constants.AppDataFolder);
        if (!System.IO.Directory.Exists(Constants.AppDataVersionFolder))
            System.IO.Directory.CreateDirectory(Constants.AppDataVersionFolder);
    }

    /// <summary>
    /// Fills the bundled template by literal replacement of each key and applies split-tunnel
    /// routes. It writes the result to a new random file name, for example "ab12cd34.efg" becomes
    /// "ab12cd34efg.ovpn", and returns the full path. Keys are replaced in dictionary order, so a
    /// value that contains a later key would be replaced too.
    /// </summary>
    private string CreateConfig(Dictionary<string, string> variables)
    {
        var filename = System.IO.Path.GetRandomFileName().Replace(".", "") + ".ovpn";
        var path = System.IO.Path.Combine(Constants.AppDataVersionFolder, filename);
        using (var source = new StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN", "template_config.ovpn")))
        using (var destination = new StreamWriter(path, false))
        {
            var text = source.ReadToEnd();
            foreach (var variable in variables)
                text = text.Replace(variable.Key, variable.Value);
            text = ProviderLocator.SplitTunnelIpProvider.ApplyToOpenVpnConfig(text);
            destination.Write(text);
        }

        return path;
    }

    /// <summary>
    /// Returns the empty string when either setting is blank. Otherwise it writes the username and
    /// password on two lines separated by "\n" and returns only the bare file name, not the full
    /// path.
    /// </summary>
    private string CreateCredentialsFile()
    {
        var username = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationUsername");
        var password = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationPassword");
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return string.Empty;

        var filename = System.IO.Path.GetRandomFileName().Replace(".", "");
        using var destination = new StreamWriter(System.IO.Path.Combine(Constants.AppDataVersionFolder, filename ?? ""), false);
        destination.Write(username + "\n" + password);
        return filename;
    }

    /// <summary>
    /// Turns, for example, "AES-256-GCM" into "data-ciphers AES-256-GCM", and a blank value into an
    /// empty directive.
    /// </summary>
    private string GetEncryption(string? encryption) =>
        string.IsNullOrWhiteSpace(encryption) ? "" : ("data-ciphers " + encryption);

    private string GetOpenVpnObfuscation(Service service, VpnProtocol protocol)
    {
        if (!Constants.SupportedObfuscations.TryGetValue(protocol, out var protocolSupportedObfuscations)) return string.Empty;

        var stringBuilder = new StringBuilder();
        var needNewLine = false;

        var maxPadding = SettingsProvider.Instance.GetSetting<short>("MaxPadding");
        
        if (IsObfuscationSupported(VpnObfuscation.TlsCrypt, protocolSupportedObfuscations))
        {
            stringBuilder.Append($"<tls-crypt>\r\n-----BEGIN OpenVPN Static key V1-----\r\n{service.Tls}\r\n-----END OpenVPN Static key V1-----\r\n</tls-crypt>\n");
            needNewLine = true;
        }
        else if (IsObfuscationSupported(VpnObfuscation.TlsCryptV2, protocolSupportedObfuscations))
        {
            stringBuilder.Append($"<tls-crypt-v2>\r\n-----BEGIN OpenVPN tls-crypt-v2 client key-----\r\n{service.TlsV2}\r\n-----END OpenVPN tls-crypt-v2 client key-----\r\n</tls-crypt-v2>\n");
            needNewLine = true;
        }

        if (IsObfuscationSupported(VpnObfuscation.XorMask, protocolSupportedObfuscations))
        {
            if (needNewLine)
                stringBuilder.Append('\n');
            stringBuilder.Append("obfuscate <OPENVPN_OBFUSCATION_TOKEN>\n");
            needNewLine = true;
        }
        else if (IsObfuscationSupported(VpnObfuscation.XorPlain, protocolSupportedObfuscations))
        {
            var key = service.Obfuscation?.Key;
            if (key != null)
            {
                if (needNewLine)
                    stringBuilder.Append('\n');
                stringBuilder.Append($"obfuscate-udp {key} {maxPadding}");
                needNewLine = true;
            }
        }

        if (IsObfuscationSupported(VpnObfuscation.SslMask, protocolSupportedObfuscations))
        {
            if (needNewLine)
                stringBuilder.Append('\n');

            stringBuilder.Append($"wss-proxy {service.WssObfuscation?.Host} {service.WssObfuscation?.Url}\n");
            stringBuilder.Append($"wss-proxy-sni {service.WssObfuscation?.Sni}");
            if (service.WssObfuscation?.SelfSigned ?? false)
                stringBuilder.Append("\nwss-proxy-allow-self-signed-cert");
            
            needNewLine = true;
        }

        // Returns the empty string when no branch appended anything.
        return !needNewLine ? string.Empty : stringBuilder.ToString();
    }

    private bool IsObfuscationSupported(VpnObfuscation obfuscation, HashSet<string> obfuscationsList) => ProviderLocator.ObfuscationProvider.AnyObfuscation(obfuscation) && obfuscationsList.Contains(obfuscation.ToString());
    
    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        // VPN is no longer connected — drop the temp credentials file we wrote
        // for the proxy-auth path.
        if (!string.IsNullOrEmpty(_lastCredentialsFilename) && message.NewState is VpnState.Disconnected or VpnState.NotConnected)
        {
            // _lastCredentialsFilename is not cleared afterwards, so later disconnect states
            // repeat the check, which then finds no file.
            var path = System.IO.Path.Combine(Constants.AppDataVersionFolder, _lastCredentialsFilename ?? "");
            if (System.IO.File.Exists(path))
            {
                // Deletion failures are ignored, and a file that cannot be removed stays on disk.
                try { System.IO.File.Delete(path); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Single decision point for displaying config-init errors. When
    /// <paramref name="suppressModal"/> is <c>true</c> the status message is
    /// skipped; the error is still logged and a failed
    /// <see cref="ConfigsReadyMessage"/> is sent in both cases.
    /// </summary>
    private void HandleAndReportConfigError(string title, Exception ex, string endpoint = "", bool suppressModal = false)
    {
        string secondLine;
        string? thirdLine = null;

        // The first matching case wins. An HttpRequestException with a non-OK status is classified
        // by status even if it also wraps a SocketException; one without a status falls to the
        // socket case. For example, a 503 thrown by InitializeOpenVpnConfigsAsync yields "Server
        // returned error 503 ServiceUnavailable" and a reply line built from its RawBody.
        switch (ex)
        {
            case System.Security.Authentication.AuthenticationException ae:
                secondLine = (Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString() ?? "TLS error: ")
                    + ae.Message;
                break;

            // HttpClient signals its own timeout as TaskCanceledException, so both kinds get the
            // same timeout wording.
            case TaskCanceledException or TimeoutException:
                secondLine = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
                break;

            // HTTP failure with a non-OK status code.
            case HttpRequestException hre when hre.StatusCode != null && hre.StatusCode != System.Net.HttpStatusCode.OK:
            {
                var apiReply = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned error";
                secondLine = $"{apiReply} {(int)hre.StatusCode!} {hre.StatusCode}";
                var rawBody = hre.Data["RawBody"] as string ?? string.Empty;
                thirdLine = BuildServerReplySecondLine(rawBody);
                break;
            }

            // Connection failures wrapped in an HttpRequestException; the inner
            // SocketException carries the actual cause.
            case HttpRequestException { InnerException: System.Net.Sockets.SocketException innerSocketException }:
            {
                var (msg, extra) = ClassifySocketError(innerSocketException);
                secondLine = msg;
                thirdLine = extra;
                break;
            }

            // Socket errors raised inside the connect-and-send step.
            case System.Net.Sockets.SocketException se:
            {
                var (msg, extra) = ClassifySocketError(se);
                secondLine = msg;
                thirdLine = extra;
                break;
            }

            // Covers the empty-archive case from InitializeOpenVpnConfigsAsync, which attaches the
            // body as RawBody.
            case InvalidOperationException ioe:
            {
                secondLine = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
                var rawBody = ioe.Data["RawBody"] as string ?? string.Empty;
                thirdLine = BuildServerReplySecondLine(rawBody);
                break;
            }

            // This case catches, for example, the ArgumentNullException for a missing code or the
            // InvalidDataException for a non-zip reply. Neither carries RawBody, so the status has
            // two lines only.
            default:
            {
                // No specific shape recognised —exception message is the best
                // we can do. Keep a generic banner around it for context.
                secondLine = (Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString()
                    ?? "Can't connect to API server: ")
                    + ex.Message;
                // Still append the saved reply body if one is on hand.
                var rawBody = ex.Data["RawBody"] as string ?? string.Empty;
                if (!string.IsNullOrEmpty(rawBody))
                    thirdLine = BuildServerReplySecondLine(rawBody);
                break;
            }
        }

        // Suppression affects only the status message; the state reset, the log line and the
        // failed ready message below happen either way.
        if (!suppressModal)
        {
            if (thirdLine is not null)
            {
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Error, ProgressStatusType.None,
                    [title, secondLine, thirdLine],
                    isStartup: true, hostAndResponseString: ApiEndpointFriendlyNames.GetFriendlyName(endpoint)));
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Error, ProgressStatusType.None,
                    [title, secondLine],
                    isStartup: true, hostAndResponseString: ApiEndpointFriendlyNames.GetFriendlyName(endpoint)));
            }
        }

        IsReady = false;
        _logger.LogError("Error initializing VPN configs after code change: " + ex.Message);
        WeakReferenceMessenger.Default.Send(new ConfigsReadyMessage(false));
    }

    /// <summary>
    /// Map a SocketException's <see cref="System.Net.Sockets.SocketError"/> to a
    /// (primary, secondary) tuple. Falls back to a generic "can't connect" line
    /// for unknown socket errors.
    /// </summary>
    private (string primary, string? secondary) ClassifySocketError(System.Net.Sockets.SocketException se)
    {
        // Both texts are looked up once; a missing resource is null, and the branch then falls
        // back to the exception's own display text.
        var connectTodns = Application.Current.TryFindResource("DnsResolveErrorString")?.ToString();
        var connectTomidman = Application.Current.TryFindResource("ConnectionResetErrorString")?.ToString() ;
        
        // Name resolution failures and connection resets get dedicated wording; every other socket
        // code gets the generic connection prefix plus the exception text.
        switch (se.SocketErrorCode)
        {
            case System.Net.Sockets.SocketError.HostNotFound:           // 11001
                return (connectTodns
                    ?? ServiceLocator.TextService.GetExceptionDisplayMessage(se, 200), null);
            case System.Net.Sockets.SocketError.NoData:                  // 11002
                return (connectTodns
                    ?? ServiceLocator.TextService.GetExceptionDisplayMessage(se, 200), null);
            case System.Net.Sockets.SocketError.ConnectionReset:        // 10054
                return (connectTomidman
                    ?? ServiceLocator.TextService.GetExceptionDisplayMessage(se, 200), null);
            default:
                var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString()
                    ?? "Can't connect to API server: ";
                return (prefix + ServiceLocator.TextService.GetExceptionDisplayMessage(se, 200), null);
        }
    }

    /// <summary>
    /// Extract a short, single-line summary from a server reply body. If the
    /// body is HTML we pluck the <c>&lt;title&gt;...&lt;/title&gt;</c> text; any
    /// remaining body is collapsed to its first non-empty line capped at 100
    /// characters so the modal stays readable.
    /// </summary>
    private string? BuildServerReplySecondLine(string body)
    {
        // A blank body returns the empty-reply text on its own, without the "Server reply:"
        // prefix.
        if (string.IsNullOrWhiteSpace(body))
            return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString()
                ?? "Server returned empty reply";

        // HTML body → grab the <title> if present.
        try
        {
            // Singleline lets a title span line breaks, and the lazy group stops at the first
            // closing tag. For example, "<title> 502 Bad Gateway </title>" yields "502 Bad
            // Gateway", capped at 200 characters and returned without a prefix.
            var titleMatch = Regex.Match(body, @"<title\s*>\s*(.*?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (titleMatch.Success)
            {
                var title = titleMatch.Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(title))
                    return title.Length > 200 ? title.Substring(0, 200) : title;
            }
        }
        catch (Exception) { /* fall through to text fallback */ }

        // Fallback: first non-empty line, capped at 100 chars.
        var firstLine = body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
            ?? body.Trim();
        if (firstLine.Length > 100) firstLine = firstLine.Substring(0, 100);

        var prefix = Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply";
        return prefix + ": " + firstLine;
    }

    /// <summary>
    /// Drop the stored OpenVPN config-file list when the auth state becomes
    /// Ready or Unauthorized, so the configs are fetched again on the next
    /// code change.
    /// </summary>
    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        // Sending an empty value for the key means the next cache check sees blank JSON and treats
        // the code as having no cached files.
        if (message.CurrentState is AuthState.Ready or AuthState.Unauthorized)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("OpenVpnConfigFileNamesJson", string.Empty));
        }
    }
}

/*
 * Loads the list of paid tariffs from the API's tariffs endpoint and keeps it in one list that
 * callers read through TariffsSource. InitializeAsync fetches at once when an ApiDomain setting is
 * present. Otherwise it waits for a settings message carrying a non-blank ApiDomain and then
 * fetches. RefreshTariffsAsync calls GetTariffsAsync, which retries the request under the
 * background retry policy, turns each failure into an error StatusChangedMessage plus a log entry,
 * and parses the "vpn" and "vpn_ext" arrays into TariffModel objects.
 * UpdateTariffsLocalizationAsync requests the same endpoint again to fill missing titles and
 * savings texts in a collection the caller passes in.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;
using System.Windows;

namespace beltetro.ellaLin.Core.Services;

public class TariffService : ITariffService
{
    /// <summary>
    /// Only RefreshTariffsAsync writes to this list, clearing and refilling it after a non-null
    /// result. TariffsSource exposes this same list instance.
    /// </summary>
    private readonly List<TariffModel> _tariffsSource = [];

    public List<TariffModel> TariffsSource => _tariffsSource;

    /// <summary>
    /// Set while RefreshTariffsAsync runs, so a call made while a fetch is still being awaited
    /// returns at once instead of starting a second request.
    /// </summary>
    private bool _isRefreshing;

    /// <summary>
    /// Read from ServiceLocator when the service is constructed, so the locator must be set up
    /// before this class is created.
    /// </summary>
    private readonly IHttpRequestBuilderFactory _requestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;

    public async Task InitializeAsync()
    {
        // The domain counts as usable when the setting exists and is not an empty string. A
        // whitespace-only value passes here, even though OnSettingChanged ignores such values.
        var isApiDomainValid = SettingsProvider.Instance.TryGetSetting<string>("ApiDomain", out var apiDomain) &&
                               !string.IsNullOrEmpty(apiDomain);

        if (isApiDomainValid)
        {
            await RefreshTariffsAsync();
        }
        else if (!WeakReferenceMessenger.Default.IsRegistered<SettingsChangedMessage>(this))
        {
            // Guarded by IsRegistered because the weak-reference messenger throws when the same
            // recipient registers twice for one message type, which repeated InitializeAsync calls
            // would otherwise cause.
            WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingChanged);
        }
    }

    public async Task RefreshTariffsAsync()
    {
        if (_isRefreshing)
        {
            return;
        }

        _isRefreshing = true;

        ServiceLocator.Logger.LogInformation($"Already loaded {_tariffsSource.Count} tariffs");

        // Once any tariffs are held, later calls return before any network request, so this method
        // never reloads a list that already has content.
        if (_tariffsSource.Any())
        {
            return;
        }

        try
        {
            ServiceLocator.Logger.LogInformation("Refreshing tariffs...");

            // GetTariffsAsync reports its own failures and returns null, so the catch below only
            // sees exceptions raised outside that method's handlers.
            var tariffs = await GetTariffsAsync();

            if (tariffs != null)
            {
                ServiceLocator.Logger.LogInformation("Refreshing tariff source...");

                // Reached only with a non-null result, so a failed fetch leaves the list as it
                // was. An empty parsed result still leaves the list empty.
                _tariffsSource.Clear();

                _tariffsSource.AddRange(tariffs);
            }
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogInformation($"Error while refreshing tariffs: {ex.Message}");
        }
        finally
        {
            // Reset on every path through the try, so after a failed fetch a later call can try
            // again.
            _isRefreshing = false;
        }
    }

    private async Task<IEnumerable<TariffModel>?> GetTariffsAsync()
    {
        ServiceLocator.Logger.LogInformation("Loading tariffs...");

        // Looked up before the request so each error message below can start with the same
        // localized title. An empty string is used when the resource is absent.
        var errorTitle = Application.Current.TryFindResource("FailedLoadTariffPlansString")?.ToString() ?? string.Empty;
            
        // Trim strips surrounding double quotes, e.g. "\"ru\"" becomes "ru". The value picks the
        // response language and also decides whether parsed texts go into the Ru or the En fields.
        var lang = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage").Trim('"');

        try
        {
            // The per-attempt timeout and the delay between attempts both come from the provider
            // for this policy, keyed by the zero-based attempt index.
            var policy = RetryTimeoutProvider.Background;
            var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
            HttpResponseMessage? tariffsResp = null;
            for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
            {
                try
                {
                    // A new request builder is created for each attempt and disposed at the end of
                    // that attempt.
                    using var tariffsRequestBuilder = _requestBuilderFactory.Create();

                    var currentTimeout = timeoutProvider.GetTimeout(policy, attempt);

                    tariffsResp = await tariffsRequestBuilder.Create()
                        .SetTimeout(currentTimeout)
                        .Get($"/api/tariffs.php?out=js&lang={lang}")
                        .SendAsync();

                    // A non-success status does not throw. The loop logs it and retries, and if
                    // every attempt returns one, the last response falls through to the status
                    // check after the loop.
                    if (tariffsResp.IsSuccessStatusCode)
                    {
                        break;
                    }

                    ServiceLocator.Logger.LogInformation($"GetTariffsAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)tariffsResp.StatusCode}");
                }
                catch (AuthenticationException)
                {
                    // Each catch follows the same rule: on earlier attempts the exception is
                    // logged and retried, and on the final attempt it is rethrown so the outer
                    // handlers turn it into a user-facing message. With MaxAttempts of 3, attempts
                    // 0 and 1 retry and attempt 2 rethrows.
                    if (attempt == policy.MaxAttempts - 1)
                    {
                        throw;
                    }

                    ServiceLocator.Logger.LogInformation("GetTariffsAsync: TLS error, retrying...");
                }
                catch (TaskCanceledException)
                {
                    if (attempt == policy.MaxAttempts - 1)
                    {
                        throw;
                    }

                    ServiceLocator.Logger.LogInformation("GetTariffsAsync: timeout, retrying...");
                }
                catch (TimeoutException)
                {
                    if (attempt == policy.MaxAttempts - 1)
                    {
                        throw;
                    }

                    ServiceLocator.Logger.LogInformation("GetTariffsAsync: timeout, retrying...");
                }
                catch (HttpRequestException ex)
                {
                    if (attempt == policy.MaxAttempts - 1)
                    {
                        throw;
                    }

                    ServiceLocator.Logger.LogInformation($"GetTariffsAsync: HTTP error, retrying... ({ex.Message})");
                }
                catch (SocketException ex)
                {
                    if (attempt == policy.MaxAttempts - 1)
                    {
                        throw;
                    }

                    ServiceLocator.Logger.LogInformation($"GetTariffsAsync: socket error, retrying... ({ex.Message})");
                }
                catch (Exception ex)
                {
                    if (attempt == policy.MaxAttempts - 1)
                    {
                        throw;
                    }

                    ServiceLocator.Logger.LogInformation($"GetTariffsAsync: error, retrying... ({ex.Message})");
                }

                // There is no delay after the final attempt, because the loop ends there in every
                // case.
                if (attempt < policy.MaxAttempts - 1)
                {
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                }
            }

            // The response can only be null here when the policy allows no attempts, since a final
            // attempt that throws rethrows instead of leaving the loop.
            if (tariffsResp == null)
            {
                throw new HttpRequestException("All retry attempts for GetTariffsAsync failed");
            }

            // The body is read before the status check so both the error path and the parse path
            // can quote it.
            var tariffsBody = await ResponseParser.DeserializeToStringAsync(tariffsResp) ?? string.Empty;

            if (!tariffsResp.IsSuccessStatusCode)
            {
                var statusCode = (int)tariffsResp.StatusCode;
                var reason = tariffsResp.ReasonPhrase ?? string.Empty;
                var errorDetail = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned error";
                var secondLine = BuildServerReplySecondLine(tariffsBody);

                // The subject is looked up from the endpoint with a {0} placeholder in place of
                // the language, not from the URL actually requested.
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Error,
                    ProgressStatusType.NoProgress,
                    new List<string> { errorTitle, $"{errorDetail} {statusCode} {reason}", secondLine },
                    subject: ApiEndpointFriendlyNames.GetFriendlyName("/api/tariffs.php?out=js&lang={0}"),
                    errorContent: $"{statusCode} {reason}".Trim()));

                // Only the first 160 characters of the body are logged: a 40-character body is
                // logged whole, and a 1000-character one is cut to 160.
                ServiceLocator.Logger.LogError($"HTTP {statusCode} {reason} while loading tariffs. Body: {tariffsBody[..Math.Min(tariffsBody.Length, 160)]}");

                return null;
            }

            // A null result is reported as an unparseable reply, with the reply's title or first
            // line as the third message line.
            var serverObj = ResponseParser.Deserialize<Dictionary<string, JsonElement>>(tariffsBody);

            // This counts the top-level keys of the reply, not individual tariffs, and logs -1
            // when parsing returned null.
            ServiceLocator.Logger.LogInformation($"Loaded {serverObj?.Count ?? -1} tariffs");

            if (serverObj == null)
            {
                var errorDetail = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
                var secondLine = BuildServerReplySecondLine(tariffsBody);

                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Error,
                    ProgressStatusType.NoProgress,
                    new List<string> { errorTitle, errorDetail, secondLine },
                    subject: ApiEndpointFriendlyNames.GetFriendlyName("/api/tariffs.php?out=js&lang={0}")));

                ServiceLocator.Logger.LogError($"Failed to parse tariffs response. Body: {tariffsBody[..Math.Min(tariffsBody.Length, 160)]}");

                return null;
            }

            try
            {
                List<TariffModel> tariffsLocal = [];

                // The spreads enumerate both lazy Select sequences here, inside this try, so a
                // missing required property or a bad number raises here and is reported as a parse
                // error. Entries under "vpn" come first, then those under "vpn_ext".
                tariffsLocal = [.. GetTariffsBy("vpn"), .. GetTariffsBy("vpn_ext")];

                ServiceLocator.Logger.LogInformation($"Parsed {tariffsLocal.Count} tariffs");

                IEnumerable<TariffModel> GetTariffsBy(string key)
                {
                    // A missing key contributes no tariffs, so a reply without "vpn_ext" still
                    // yields the "vpn" tariffs.
                    if (!serverObj.TryGetValue(key, out var region))
                    {
                        return [];
                    }

                    // EnumerateArray throws when the key holds something other than a JSON array,
                    // and the surrounding catch reports that as a parse error.
                    return region.EnumerateArray().Select(t =>
                    {
                        // The price, title and days properties and the RUB, USD and EUR prices are
                        // required. GetProperty throws for a missing name, and GetInt32 throws for
                        // a value that is not an integer within Int32 range. desc.text and
                        // banner.text are optional and become null when absent.
                        var price = t.GetProperty("price");
                        var title = t.GetProperty("title").GetString();
                        var save = t.TryGetProperty("desc", out var desc) && desc.TryGetProperty("text", out var descText)
                            ? descText.GetString()
                            : null;
                        var banner = t.TryGetProperty("banner", out var bannerElement) && bannerElement.TryGetProperty("text", out var bannerText)
                            ? bannerText.GetString()
                            : null;
                        var rub = price.GetProperty("RUB").GetInt32();
                        var usd = price.GetProperty("USD").GetInt32();
                        var eur = price.GetProperty("EUR").GetInt32();
                        var days = t.GetProperty("days").GetInt32();

                        // A tariff is marked popular when it has a banner whose text is present
                        // and not JSON null. The banner text itself is not stored.
                        var tariff = new TariffModel
                        {
                            Days = days,
                            Rub = rub,
                            Usd = usd,
                            Eur = eur,
                            IsPopular = banner != null
                        };

                        // Only the current language's title and savings fields are filled. The
                        // other language's fields stay unset here.
                        if (lang == "ru")
                        {
                            tariff.TitleRu = title;
                            tariff.SaveRu = save;
                        }
                        else
                        {
                            tariff.TitleEn = title;
                            tariff.SaveEn = save;
                        }

                        // Runs after the title and savings fields are assigned, so it sees the
                        // values just set. It receives an empty string.
                        tariff.UpdateDisplayTexts("");

                        return tariff;
                    });
                }

                return tariffsLocal;
            }
            catch (Exception ex)
            {
                // Reached when the reply parsed as an object but its tariff entries did not have
                // the expected shape. It is reported with the same wording as an unparseable
                // reply.
                var errorDetail = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Can't parse server response";
                var secondLine = BuildServerReplySecondLine(tariffsBody);

                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Error,
                    ProgressStatusType.NoProgress,
                    new List<string> { errorTitle, errorDetail, secondLine },
                    subject: ApiEndpointFriendlyNames.GetFriendlyName("/api/tariffs.php?out=js&lang={0}")));

                ServiceLocator.Logger.LogError($"Failed to parse tariffs data: {ex.Message}. Body: {tariffsBody[..Math.Min(tariffsBody.Length, 160)]}");

                return null;
            }
        }
        catch (AuthenticationException ex)
        {
            // The outer handlers only see network-stage exceptions rethrown from the final
            // attempt, because parse failures are handled inside. Each handler sends an error
            // status that starts with the common title, logs the error and returns null.
            var prefix = Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString() ?? "Can't establish secure connection to API server:";

            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.Error,
                ProgressStatusType.NoProgress,
                new List<string> { errorTitle, $"{prefix} {ServiceLocator.TextService.GetExceptionDisplayMessage(ex)}" }));

            ServiceLocator.Logger.LogError($"TLS error while loading tariffs: {ex.Message}");

            return null;
        }
        catch (TaskCanceledException ex)
        {
            // TaskCanceledException and TimeoutException produce the same timeout message.
            var message = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString()
                ?? "Connection to API server has timed out, check your Internet connection";

            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.Error,
                ProgressStatusType.NoProgress,
                new List<string> { errorTitle, message }));

            ServiceLocator.Logger.LogError($"Timeout while loading tariffs: {ex.Message}");

            return null;
        }

        catch (TimeoutException ex)
        {
            var message = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Connection to API server has timed out, check your Internet connection";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.NoProgress, new List<string> { errorTitle, message }));
            ServiceLocator.Logger.LogError($"Timeout while loading tariffs: {ex.Message}");
            return null;
        }
        catch (HttpRequestException ex) when (ex.InnerException is SocketException socketEx)
        {
            // This handler comes before the general HttpRequestException handler, so a socket
            // failure wrapped by HttpClient gets the DNS- or reset-specific text. Swapping the two
            // handlers would change the message the user sees.
            var displayMessage = ClassifySocketError(socketEx);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.NoProgress, new List<string> { errorTitle, displayMessage }));
            ServiceLocator.Logger.LogError($"Socket error ({socketEx.SocketErrorCode}) while loading tariffs: {ex.Message}");
            return null;
        }
        catch (SocketException socketEx)
        {
            var displayMessage = ClassifySocketError(socketEx);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.NoProgress, new List<string> { errorTitle, displayMessage }));
            ServiceLocator.Logger.LogError($"Socket error ({socketEx.SocketErrorCode}) while loading tariffs: {socketEx.Message}");
            return null;
        }

        catch (HttpRequestException ex)
        {
            // Handles any HttpRequestException without an inner SocketException.
            var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server:";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.NoProgress, new List<string> { errorTitle, $"{prefix} {ServiceLocator.TextService.GetExceptionDisplayMessage(ex)}" }));
            ServiceLocator.Logger.LogError($"Network error while loading tariffs: {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            // Last resort for exceptions no earlier handler matched. It uses the same generic
            // connection wording.
            var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server:";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.NoProgress, new List<string> { errorTitle, $"{prefix} {ServiceLocator.TextService.GetExceptionDisplayMessage(ex)}" }));
            ServiceLocator.Logger.LogError($"Failed to load tariffs: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Maps a socket error code to a display string. HostNotFound and TryAgain give the DNS
    /// resource text, and ConnectionReset gives the reset resource text; each falls back to the
    /// exception's display message when its resource is missing. Any other code gives the generic
    /// prefix followed by that message.
    /// </summary>
    private string ClassifySocketError(SocketException ex)
    {
        // Попытка локализованного сообщения для наиболее частых кейсов
        var dnsTmpl = Application.Current.TryFindResource("DnsResolveErrorString")?.ToString();
        var resetMsg = Application.Current.TryFindResource("ConnectionResetErrorString")?.ToString();
        var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Can't connect to API server:";

        var displayMessage = ex.SocketErrorCode switch
        {
            SocketError.HostNotFound => dnsTmpl ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            SocketError.TryAgain => dnsTmpl ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            SocketError.ConnectionReset => resetMsg ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            _ => $"{prefix} {ServiceLocator.TextService.GetExceptionDisplayMessage(ex)}"
        };

        return displayMessage;
    }

    /// <summary>
    /// Builds the third line of an error status from the raw reply: an HTML page title when one is
    /// found, otherwise the first non-empty line of the body.
    /// </summary>
    private string BuildServerReplySecondLine(string body)
    {
        // An empty or whitespace-only body gets a fixed "empty reply" text instead of being
        // quoted.
        if (string.IsNullOrWhiteSpace(body))
        {
            return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString()
                   ?? "Server returned empty reply";
        }

        try
        {
            // The match is non-greedy and uses Singleline, so the title may span lines and ends at
            // the first closing tag. For example, "<TITLE>\n 502 Bad Gateway </title>" yields "502
            // Bad Gateway". A title longer than 200 characters is cut to 200.
            var match = Regex.Match(
                body,
                @"<title\s*>\s*(.*?)\s*</title>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (match.Success)
            {
                var title = match.Groups[1].Value.Trim();

                if (!string.IsNullOrEmpty(title))
                {
                    return title.Length > 200 ? title[..200] : title;
                }
            }
        }
        catch
        {
        }

        // A regex exception or an empty title falls through to here. The first non-empty line is
        // trimmed and cut to 100 characters; e.g. a body "{\"error\":\"busy\"}\r\nmore" gives
        // "Server reply: {\"error\":\"busy\"}" when the resource is absent.
        var fallback = body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()
            ?.Trim() ?? body.Trim();

        if (fallback.Length > 100)
        {
            fallback = fallback[..100];
        }

        var prefix = Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply";

        return $"{prefix}: {fallback}";
    }

    /// <summary>
    /// Fills missing titles and savings texts of tariffs already in the given collection, using a
    /// fresh request, and adds or removes no tariffs. The parameter shadows the TariffsSource
    /// property, so only the passed collection is touched.
    /// </summary>
    public async Task UpdateTariffsLocalizationAsync(ObservableCollection<TariffModel> TariffsSource)
    {
        try
        {
            var lang = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage").Trim('"');

            // Unlike GetTariffsAsync, this method shares one request builder across all attempts
            // and disposes it when the method ends.
            using var requestBuilder = _requestBuilderFactory.Create();

            var backgroundPolicy = RetryTimeoutProvider.Background;

            HttpResponseMessage? tariffsResp = null;

            for (var attempt = 0; attempt < backgroundPolicy.MaxAttempts; attempt++)
            {
                try
                {
                    var currentTimeout = ProviderLocator.RetryTimeoutProvider.GetTimeout(backgroundPolicy, attempt);

                    tariffsResp = await requestBuilder.Create()
                        .SetTimeout(currentTimeout)
                        .Get($"/api/tariffs.php?out=js&lang={lang}")
                        .SendAsync();

                    // Any response, successful or not, ends the loop; only exceptions are retried.
                    break;
                }
                catch when (attempt < backgroundPolicy.MaxAttempts - 1)
                {
                    await Task.Delay(ProviderLocator.RetryTimeoutProvider.GetRetryDelay(backgroundPolicy, attempt));
                }
            }

            // The response is null here only when the policy allows no attempts.
            if (tariffsResp is null)
            {
                return;
            }

            // A non-success status throws here and is logged by the outer catch, leaving the
            // collection unchanged.
            tariffsResp.EnsureSuccessStatusCode();

            var tariffs = await ResponseParser.DeserializeAsync<Dictionary<string, JsonElement>>(tariffsResp);

            IEnumerable<JsonElement> tariffsArray = [];

            // A null reply or a missing key adds nothing to the sequence.
            if (tariffs?.TryGetValue("vpn", out var vpnTariffs) ?? false)
            {
                tariffsArray = tariffsArray.Concat(vpnTariffs.EnumerateArray());
            }

            if (tariffs?.TryGetValue("vpn_ext", out var vpnExtTariffs) ?? false)
            {
                tariffsArray = tariffsArray.Concat(vpnExtTariffs.EnumerateArray());
            }

            foreach (var tariffElement in tariffsArray)
            {
                var days = tariffElement.GetProperty("days").GetInt32();
                var title = tariffElement.GetProperty("title").GetString();
                var save = tariffElement.TryGetProperty("desc", out var desc) && desc.TryGetProperty("text", out var descText)
                    ? descText.GetString()
                    : null;

                // Server entries are matched to existing tariffs by Days alone, taking the first
                // tariff with that day count. An entry with no matching Days is skipped.
                var tariff = TariffsSource.FirstOrDefault(x => x.Days == days);
                
                if (tariff != null)
                {
                    if (lang == "ru")
                    {
                        // Only empty fields of the current language are filled, so texts that are
                        // already set are never overwritten.
                        if (string.IsNullOrEmpty(tariff.TitleRu))
                        {
                            tariff.TitleRu = title;
                        }
                        if (string.IsNullOrEmpty(tariff.SaveRu))
                        {
                            tariff.SaveRu = save;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(tariff.TitleEn))
                        {
                            tariff.TitleEn = title;
                        }
                        if (string.IsNullOrEmpty(tariff.SaveEn))
                        {
                            tariff.SaveEn = save;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogInformation($"Error while updating tariffs localization: {ex.Message}");
        }
    }

    /// <summary>
    /// Async void message handler. It reacts only to the ApiDomain key, compared
    /// case-insensitively, carrying a non-blank string value, and it unregisters before fetching so
    /// later domain changes do not trigger further fetches through this path.
    /// </summary>
    private async void OnSettingChanged(object recipient, SettingsChangedMessage message)
    {
        if (message.Key.Equals("ApiDomain", StringComparison.OrdinalIgnoreCase))
        {
            if (message.Value is string { } apiDomain &&
                !string.IsNullOrWhiteSpace(apiDomain))
            {
                if (WeakReferenceMessenger.Default.IsRegistered<SettingsChangedMessage>(this))
                {
                    WeakReferenceMessenger.Default.Unregister<SettingsChangedMessage>(this);
                }

                await RefreshTariffsAsync();
            }
        }
    }
}

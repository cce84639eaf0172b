/*
 * Loads subscription tariffs from the API's tariffs endpoint into a shared list, and can later
 * fill in missing localized titles on an existing collection. InitializeAsync either refreshes at
 * once, or waits for a SettingsChangedMessage that sets a non-blank ApiDomain and then refreshes
 * once. RefreshTariffsAsync calls GetTariffsAsync, which retries the request under the background
 * retry policy, parses the "vpn" and "vpn_ext" arrays into TariffModel objects, and returns null
 * after any failure. On failure it sends a StatusChangedMessage whose lines come from application
 * resources, ClassifySocketError and BuildServerReplySecondLine, so callers get either a list or
 * null and never an exception.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Services;

/// <summary>
/// Holds the loaded tariffs in TariffsSource and reports load failures only through the messenger
/// and the logger.
/// </summary>
public class TariffService : ITariffService
{
    /// <summary>
    /// Taken from ServiceLocator when the service is constructed, so the locator must be set up
    /// before any TariffService is created.
    /// </summary>
    private readonly IHttpRequestBuilderFactory _requestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;

    /// <summary>
    /// Filled once by RefreshTariffsAsync; the instance never changes, so holders of this reference
    /// see later additions.
    /// </summary>
    public List<TariffModel> TariffsSource { get; } = [];

    /// <summary>
    /// With an ApiDomain already set, tariffs load at once; otherwise the service subscribes to
    /// settings changes. The IsRegistered check keeps repeated calls from registering twice, which
    /// WeakReferenceMessenger rejects with an exception.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (SettingsProvider.Instance.TryGetSetting<string>("ApiDomain", out var apiDomain) &&
            !string.IsNullOrEmpty(apiDomain))
        {
            await RefreshTariffsAsync();
        }
        else if (!WeakReferenceMessenger.Default.IsRegistered<SettingsChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<object, SettingsChangedMessage>(this, OnSettingChanged);
        }
    }

    /// <summary>
    /// Guard flag: a call to RefreshTariffsAsync that arrives while another is awaiting the network
    /// sees true and returns without doing anything.
    /// </summary>
    private bool _isRefreshing;

    public async Task RefreshTariffsAsync()
    {
        if (_isRefreshing) return;

        _isRefreshing = true;

        ServiceLocator.Logger.LogInformation($"Already loaded {TariffsSource.Count} tariffs");

        // Once any tariffs are loaded, later refreshes return here and do not query the server
        // again.
        if (TariffsSource.Any()) return;

        try
        {
            ServiceLocator.Logger.LogInformation("Refreshing tariffs...");
            // GetTariffsAsync handles and reports its own errors and returns null; the catch below
            // only logs anything that still escapes.
            var tariffs = await GetTariffsAsync();
            if (tariffs != null)
            {
                ServiceLocator.Logger.LogInformation("Refreshing tariff source...");

                // Clear and AddRange run together after the await, so the list is never left
                // half-filled by a failed parse. A null result leaves the previous contents
                // untouched.
                TariffsSource.Clear();
                TariffsSource.AddRange(tariffs);
            }
        }
        catch (Exception e)
        {
            ServiceLocator.Logger.LogInformation("Error while refreshing tariffs: " + e.Message);
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// Returns the merged tariff list, or null after any HTTP, network, TLS, timeout or parse
    /// failure. Before returning null it sends one ConnectionError StatusChangedMessage describing
    /// the failure. Exceptions thrown inside the retry loop on the last attempt reach the outer
    /// catch blocks, which pick the message text by exception type.
    /// </summary>
    private async Task<IEnumerable<TariffModel>?> GetTariffsAsync()
    {
        ServiceLocator.Logger.LogInformation("Loading tariffs...");

        // Used as the first line of every error message; it is empty if the resource is missing.
        var errorTitle = Application.Current.TryFindResource("FailedLoadTariffPlansString")?.ToString()
                         ?? string.Empty;

        // Surrounding quote characters are trimmed off the stored setting, so a value such as "ru"
        // wrapped in quotes becomes ru before it goes into the query string and into the lang ==
        // "ru" check below.
        var lang = SettingsProvider.Instance
            .GetSetting<string>("CurrentLanguage")
            .Trim('"');

        try
        {
            var policy = RetryTimeoutProvider.Background;
            var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
            HttpResponseMessage? tariffsResp = null;

            // Each attempt builds a fresh request with a timeout taken from the provider for that
            // attempt index. With MaxAttempts = 3, attempts 0, 1 and 2 run, and a delay follows
            // only attempts 0 and 1.
            for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
            {
                try
                {
                    using var tariffsRequestBuilder = _requestBuilderFactory.Create();

                    var currentTimeout = timeoutProvider.GetTimeout(policy, attempt);
                    tariffsResp = await tariffsRequestBuilder.Create()
                        .SetTimeout(currentTimeout)
                        .Get($"/api/tariffs.php?out=js&lang={lang}")
                        .SendAsync();
                    // A success status ends the loop at once. A non-success response is kept in
                    // tariffsResp and is retried, and if the last attempt also fails that response
                    // is what reaches the status check below.
                    if (tariffsResp.IsSuccessStatusCode) break;

                    ServiceLocator.Logger.LogInformation(
                        $"GetTariffsAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)tariffsResp.StatusCode}");
                }
                catch (AuthenticationException)
                {
                    // On the final attempt the exception is rethrown to the outer handlers;
                    // earlier attempts only log it and fall through to the retry delay. Each catch
                    // below follows the same pattern.
                    if (attempt == policy.MaxAttempts - 1) throw;
                    ServiceLocator.Logger.LogInformation("GetTariffsAsync: TLS error, retrying...");
                }
                catch (TaskCanceledException)
                {
                    if (attempt == policy.MaxAttempts - 1) throw;
                    ServiceLocator.Logger.LogInformation("GetTariffsAsync: timeout, retrying...");
                }
                catch (TimeoutException)
                {
                    if (attempt == policy.MaxAttempts - 1) throw;
                    ServiceLocator.Logger.LogInformation("GetTariffsAsync: timeout, retrying...");
                }
                catch (HttpRequestException e)
                {
                    if (attempt == policy.MaxAttempts - 1) throw;
                    ServiceLocator.Logger.LogInformation($"GetTariffsAsync: HTTP error, retrying... ({e.Message})");
                }
                catch (SocketException e)
                {
                    if (attempt == policy.MaxAttempts - 1) throw;
                    ServiceLocator.Logger.LogInformation($"GetTariffsAsync: socket error, retrying... ({e.Message})");
                }
                catch (Exception e)
                {
                    if (attempt == policy.MaxAttempts - 1) throw;
                    ServiceLocator.Logger.LogInformation($"GetTariffsAsync: error, retrying... ({e.Message})");
                }

                // No delay after the last attempt, so a complete failure does not wait one extra
                // interval.
                if (attempt < policy.MaxAttempts - 1)
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
            }

            // Reached only when no attempt produced any response and none rethrew, for example
            // when MaxAttempts is zero. This exception has no inner SocketException, so the
            // generic HttpRequestException handler reports it.
            if (tariffsResp == null)
                throw new HttpRequestException("All retry attempts for GetTariffsAsync failed");

            // The body is read before the status check so that it can appear in both the error
            // message and the log. A null body becomes empty.
            var body = await ResponseParser.DeserializeToStringAsync(tariffsResp) ?? string.Empty;

            if (!tariffsResp.IsSuccessStatusCode)
            {
                var code = (int)tariffsResp.StatusCode;
                var reason = tariffsResp.ReasonPhrase ?? string.Empty;
                var prefix = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")
                             ?.ToString() ?? "Server returned error";
                var secondLine = BuildServerReplySecondLine(body);
                // The error lines are the title, "prefix code reason" (for example "Server
                // returned error 503 Service Unavailable"), and a short excerpt of the server
                // reply. The endpoint name is looked up with the unformatted template, not the URL
                // that includes the language.
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.ConnectionError,
                    ProgressStatusType.None,
                    [
                        errorTitle,
                        $"{prefix} {code} {reason}",
                        secondLine
                    ],
                    false,
                    ErrorStatusType.ApiIsNotAccessible,
                    false,
                    ApiEndpointFriendlyNames.GetFriendlyName("/api/tariffs.php?out=js&lang={0}"),
                    $"{code} {reason}".Trim(),
                    "",
                    "",
                    false));
                // Logs at most the first 160 characters of the body; Math.Min keeps the range
                // inside shorter bodies, so a 40-character body is logged whole.
                ServiceLocator.Logger.LogError(
                    $"HTTP {code} {reason} while loading tariffs. Body: {body[..Math.Min(body.Length, 160)]}");
                return null;
            }

            // The top-level JSON object maps category names to arrays of tariff objects, which is
            // why the count logged next is the number of categories and not the number of tariffs.
            // A null count is logged as -1.
            var tariffs = ResponseParser.Deserialize<Dictionary<string, JsonElement>>(body);
            ServiceLocator.Logger.LogInformation($"Loaded {tariffs?.Count ?? -1} tariffs");

            if (tariffs is null)
            {
                var prefix = Application.Current.TryFindResource("CantParseServerResponsePrefixString")
                             ?.ToString() ?? "Can't parse server response";
                var secondLine = BuildServerReplySecondLine(body);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.ConnectionError,
                    ProgressStatusType.None,
                    [errorTitle, prefix, secondLine],
                    false,
                    ErrorStatusType.ApiIsNotAccessible,
                    false,
                    ApiEndpointFriendlyNames.GetFriendlyName("/api/tariffs.php?out=js&lang={0}"),
                    "",
                    "",
                    "",
                    false));
                ServiceLocator.Logger.LogError($"Failed to parse tariffs response. Body: {body[..Math.Min(body.Length, 160)]}");
                return null;
            }

            // Local function that captures tariffs and lang. A missing category key yields an
            // empty sequence. The Select is lazy, so malformed entries throw only when the merged
            // list is materialized inside the try below.
            IEnumerable<TariffModel> Selector(string key)
            {
                if (!tariffs.TryGetValue(key, out var element))
                    return [];

                return element.EnumerateArray()
                    .Select(t =>
                    {
                        var price = t.GetProperty("price");
                        var title = t.GetProperty("title").GetString();
                        string? save = null;
                        // desc.text and banner.text are optional; a tariff counts as popular
                        // exactly when banner.text is present, whatever its value.
                        if (t.TryGetProperty("desc", out var desc) && desc.TryGetProperty("text", out var saveElement))
                            save = saveElement.GetString();
                        string? banner = null;
                        if (t.TryGetProperty("banner", out var b) && b.TryGetProperty("text", out var bannerElement))
                            banner = bannerElement.GetString();

                        // price.RUB, USD and EUR and days are required integers. GetProperty
                        // throws KeyNotFoundException when one is missing, and GetInt32 throws
                        // when a value is not an integral number.
                        var rub = price.GetProperty("RUB").GetInt32();
                        var usd = price.GetProperty("USD").GetInt32();
                        var eur = price.GetProperty("EUR").GetInt32();
                        var days = t.GetProperty("days").GetInt32();

                        var tariff = new TariffModel
                        {
                            Days = days,
                            Rub = rub,
                            Usd = usd,
                            Eur = eur,
                            IsPopular = banner != null
                        };

                        // Only the fields for the requested language are filled. Any language
                        // other than exactly "ru" goes to the English fields, which leaves the
                        // other pair empty for UpdateTariffsLocalizationAsync to fill later.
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

                        tariff.UpdateDisplayTexts("");
                        return tariff;
                    });
            }

            try
            {
                // "vpn" tariffs come first, then "vpn_ext". ToList forces the lazy Selector here,
                // so any JsonElement error surfaces inside this try and is reported as a parse
                // failure rather than reaching the outer handlers.
                var merged = Selector("vpn").Concat(Selector("vpn_ext")).ToList();
                ServiceLocator.Logger.LogInformation($"Parsed {merged.Count} tariffs");
                return merged;
            }
            catch (Exception e)
            {
                var prefix = Application.Current.TryFindResource("CantParseServerResponsePrefixString")
                             ?.ToString() ?? "Can't parse server response";
                var secondLine = BuildServerReplySecondLine(body);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.ConnectionError,
                    ProgressStatusType.None,
                    [errorTitle, prefix, secondLine],
                    false,
                    ErrorStatusType.ApiIsNotAccessible,
                    false,
                    ApiEndpointFriendlyNames.GetFriendlyName("/api/tariffs.php?out=js&lang={0}"),
                    "",
                    "",
                    "",
                    false));
                ServiceLocator.Logger.LogError($"Failed to parse tariffs data: {e.Message}. Body: {body[..Math.Min(body.Length, 160)]}");
                return null;
            }
        }
        catch (AuthenticationException e)
        {
            // TLS failures show the exception's display text after the prefix. These outer
            // handlers send no endpoint name or status code.
            var prefix = Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString()
                         ?? "Can't establish secure connection to API server:";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.ConnectionError,
                ProgressStatusType.None,
                [errorTitle, $"{prefix} {ServiceLocator.TextService.GetExceptionDisplayMessage(e)}"],
                false, ErrorStatusType.ApiIsNotAccessible, false, "", "", "", "", false));
            ServiceLocator.Logger.LogError($"TLS error while loading tariffs: {e.Message}");
            return null;
        }
        catch (TaskCanceledException e)
        {
            // TaskCanceledException is what a per-request timeout usually surfaces as, so it gets
            // the same timeout message as TimeoutException.
            var prefix = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString()
                         ?? "Connection to API server has timed out, check your Internet connection";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.ConnectionError,
                ProgressStatusType.None,
                [errorTitle, prefix],
                false, ErrorStatusType.ApiIsNotAccessible, false, "", "", "", "", false));
            ServiceLocator.Logger.LogError($"Timeout while loading tariffs: {e.Message}");
            return null;
        }
        catch (TimeoutException e)
        {
            var prefix = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString()
                         ?? "Connection to API server has timed out, check your Internet connection";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.ConnectionError,
                ProgressStatusType.None,
                [errorTitle, prefix],
                false, ErrorStatusType.ApiIsNotAccessible, false, "", "", "", "", false));
            ServiceLocator.Logger.LogError($"Timeout while loading tariffs: {e.Message}");
            return null;
        }
        catch (HttpRequestException e) when (e.InnerException is SocketException socketEx)
        {
            // The filter sends HttpRequestExceptions that wrap a SocketException here, ahead of
            // the generic HttpRequestException handler below. The order of these catch clauses
            // matters because the compiler picks the first one that matches.
            var prefix = ClassifySocketError(socketEx);
            // Build UI message independent of socket details: no detailed error for DNS/reset,
            // keep detailed info only for unexpected socket errors
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.ConnectionError,
                ProgressStatusType.None,
                [errorTitle, prefix],
                false, ErrorStatusType.ApiIsNotAccessible, false, "", "", "", "", false));
            ServiceLocator.Logger.LogError($"Socket error ({socketEx.SocketErrorCode}) while loading tariffs: {e.Message}");
            return null;
        }
        catch (SocketException e)
        {
            // Handles a bare SocketException rethrown from the retry loop, with the same
            // classification as the wrapped case.
            var prefix = ClassifySocketError(e);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.ConnectionError,
                ProgressStatusType.None,
                [errorTitle, prefix],
                false, ErrorStatusType.ApiIsNotAccessible, false, "", "", "", "", false));
            ServiceLocator.Logger.LogError($"Socket error ({e.SocketErrorCode}) while loading tariffs: {e.Message}");
            return null;
        }
        catch (HttpRequestException e)
        {
            // Any other HttpRequestException, including the all-attempts-failed one thrown above,
            // gets the generic prefix plus the exception's display text.
            var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString()
                         ?? "Can't connect to API server:";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.ConnectionError,
                ProgressStatusType.None,
                [errorTitle, $"{prefix} {ServiceLocator.TextService.GetExceptionDisplayMessage(e)}"],
                false, ErrorStatusType.ApiIsNotAccessible, false, "", "", "", "", false));
            ServiceLocator.Logger.LogError($"Network error while loading tariffs: {e.Message}");
            return null;
        }
        catch (Exception e)
        {
            // Last-resort handler, so GetTariffsAsync itself never throws to RefreshTariffsAsync.
            var prefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString()
                         ?? "Can't connect to API server:";
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.ConnectionError,
                ProgressStatusType.None,
                [errorTitle, $"{prefix} {ServiceLocator.TextService.GetExceptionDisplayMessage(e)}"],
                false, ErrorStatusType.ApiIsNotAccessible, false, "", "", "", "", false));
            ServiceLocator.Logger.LogError($"Failed to load tariffs: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Turns a socket error into a single line of user text. HostNotFound and TryAgain share the
    /// DNS message, and ConnectionReset gets its own; each falls back to the exception's display
    /// text when its resource is missing. All other codes get the generic prefix, a space and the
    /// display text.
    /// </summary>
    private string ClassifySocketError(SocketException ex)
    {
        var dnsFailureMessage = Application.Current.TryFindResource("DnsResolveErrorString")?.ToString();
        var connectionResetMessage = Application.Current.TryFindResource("ConnectionResetErrorString")?.ToString();
        var generic = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ??
                      "Can't connect to API server:";

        return ex.SocketErrorCode switch
        {
            SocketError.HostNotFound => dnsFailureMessage
                                        ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            SocketError.TryAgain => dnsFailureMessage
                                    ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            SocketError.ConnectionReset => connectionResetMessage
                                           ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            _ => generic + " " + ServiceLocator.TextService.GetExceptionDisplayMessage(ex)
        };
    }

    /// <summary>
    /// Builds a short summary of an error body for the status message. Empty or whitespace bodies
    /// give the empty-reply text. An HTML page gives its title, cut to 200 characters, so
    /// "&lt;title&gt; 502 Bad Gateway &lt;/title&gt;" gives "502 Bad Gateway". Any other body gives
    /// "Server reply: " plus its first non-empty line, cut to 100 characters.
    /// </summary>
    private string BuildServerReplySecondLine(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString()
                   ?? "Server returned empty reply";

        string candidate;
        try
        {
            // The lazy (.*?) with Singleline stops at the first closing tag even when the title
            // spans several lines. The empty catch makes a regex failure fall through to the
            // first-line fallback.
            var m = System.Text.RegularExpressions.Regex.Match(
                body,
                "<title\\s*>\\s*(.*?)\\s*</title>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Singleline);
            if (m.Success)
            {
                var title = m.Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(title))
                    return title.Length > 200 ? title.Substring(0, 200) : title;
            }
        }
        catch
        {
        }

        // Splitting on both CR and LF with empty entries removed handles CRLF and LF bodies alike,
        // and skips leading blank lines.
        candidate = body
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? body.Trim();
        if (candidate.Length > 100) candidate = candidate.Substring(0, 100);
        var prefix = Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply";
        return prefix + ": " + candidate;
    }

    /// <summary>
    /// Re-fetches the tariffs in the current language and copies titles and savings text into
    /// matching items of the given collection. It makes a single request with no retry or explicit
    /// timeout, and any failure is only logged. Items are matched by day count, and existing
    /// non-empty text is never overwritten.
    /// </summary>
    public async Task UpdateTariffsLocalizationAsync(ObservableCollection<TariffModel> TariffsSource)
    {
        try
        {
            var lang = SettingsProvider.Instance
                .GetSetting<string>("CurrentLanguage")
                .Trim('"');

            using var tariffsRequestBuilder = _requestBuilderFactory.Create();

            var tariffsResp = await tariffsRequestBuilder.Create()
                .Get($"/api/tariffs.php?out=js&lang={lang}")
                .SendAsync();

            // A non-success status throws HttpRequestException here, which the catch below logs.
            tariffsResp.EnsureSuccessStatusCode();

            var tariffs = await ResponseParser.DeserializeAsync<Dictionary<string, JsonElement>>(tariffsResp);
            IEnumerable<JsonElement> items = Enumerable.Empty<JsonElement>();
            // A null result or a missing category adds nothing, so the loop below may run zero
            // times.
            if (tariffs?.TryGetValue("vpn", out var a1) ?? false)
                items = items.Concat(a1.EnumerateArray());
            if (tariffs?.TryGetValue("vpn_ext", out var a2) ?? false)
                items = items.Concat(a2.EnumerateArray());
            foreach (var t in items)
            {
                var days = t.GetProperty("days").GetInt32();
                var title = t.GetProperty("title").GetString();

                string? save = null;
                if (t.TryGetProperty("desc", out var desc) && desc.TryGetProperty("text", out var saveElement))
                    save = saveElement.GetString();

                // The first item with the same day count gets the update. Server entries with no
                // matching item are skipped, and a second item with the same Days is never
                // reached.
                var tariff = TariffsSource.FirstOrDefault(x => x.Days == days);
                if (tariff != null)
                {
                    // Populate only if missing
                    if (lang == "ru")
                    {
                        // Fields are filled only when empty, so text loaded earlier in this
                        // language stays as it is. A JSON error partway through still leaves the
                        // items processed before it updated.
                        if (string.IsNullOrEmpty(tariff.TitleRu)) tariff.TitleRu = title;
                        if (string.IsNullOrEmpty(tariff.SaveRu)) tariff.SaveRu = save;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(tariff.TitleEn)) tariff.TitleEn = title;
                        if (string.IsNullOrEmpty(tariff.SaveEn)) tariff.SaveEn = save;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so callers cannot tell whether any text was
            // updated.
            ServiceLocator.Logger.LogInformation("Error while updating tariffs localization: " + e.Message);
        }
    }

    /// <summary>
    /// Handler registered by InitializeAsync. Only an ApiDomain change, matched case-insensitively,
    /// to a non-blank string value triggers a load. Because it is async void, exceptions are not
    /// returned to the messenger; RefreshTariffsAsync catches its own.
    /// </summary>
    private async void OnSettingChanged(object recipient, SettingsChangedMessage message)
    {
        if (message.Key.Equals("ApiDomain", StringComparison.OrdinalIgnoreCase) && message.Value is string newValue &&
            !string.IsNullOrWhiteSpace(newValue))
        {
            // Unregistering before the refresh means only the first valid ApiDomain change
            // triggers loading through this handler.
            if (WeakReferenceMessenger.Default.IsRegistered<SettingsChangedMessage>(this))
                WeakReferenceMessenger.Default.Unregister<SettingsChangedMessage>(this);

            await RefreshTariffsAsync();
        }
    }
}

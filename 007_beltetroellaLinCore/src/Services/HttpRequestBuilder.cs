/*
 * Builds and sends one HTTP request at a time through a fluent chain. Create records a description
 * of a handler and the optional client certificate, and it resets the timeout and headers. The
 * setters then collect the method, path, domain, headers and body. SendAsync uses up the handler
 * description and the response-size limit, joins domain and path, gets a client from
 * AppHttpClientFactory and releases it afterward. Outcomes are published through
 * WeakReferenceMessenger: a RequestSentMessage after each send, and on any exception a classified
 * ApiRequestFailedMessage before the exception is rethrown.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Core.Services;

public class HttpRequestBuilder : IHttpRequestBuilder
{
    /// <summary>
    /// Matches HttpClient's own 100-second default and is restored by every Create call, so a
    /// custom timeout lasts only until the next Create.
    /// </summary>
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(100);

    private bool _disposed;
    private string _url;
    private string _domain;
    private readonly List<KeyValuePair<string, string>> _headers = [];
    /// <summary>
    /// Set by Create and cleared by SendAsync, so it works as a one-shot token: null means Create
    /// must run before SetTimeout, WithHeader or the next send.
    /// </summary>
    private AppHttpClientFactory.HandlerRequest? _handlerRequest;
    private TimeSpan _timeout = DefaultRequestTimeout;
    private HttpMethod _method;
    private HttpContent? _body;
    private JsonSerializerOptions? _jsonSerializerOptions;
    /// <summary>
    /// Read only inside Create, so the certificate must be set before Create to affect the handler
    /// description.
    /// </summary>
    private X509Certificate2? _clientCertificate;
    /// <summary>
    /// Passed to the client factory for one send only; SendAsync clears it, so it must be set again
    /// before each send.
    /// </summary>
    private int? _maxResponseBytes;

    public HttpRequestBuilder(string domain)
    {
        _disposed = false;
        _url = string.Empty;
        _domain = domain;
        _method = HttpMethod.Get;

        // Fallback JSON settings for WithJsonBody when the caller passes none: null properties are
        // omitted and output is indented.
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };
    }

    public IHttpRequestBuilder WithClientCertificate(X509Certificate2? clientCertificate)
    {
        _clientCertificate = clientCertificate;
        return this;
    }

    public IHttpRequestBuilder WithMaxResponseSize(int maxBytes)
    {
        _maxResponseBytes = maxBytes;
        return this;
    }

    /// <summary>
    /// Only the description returned by DescribeHandler is kept. The handler, whether passed in or
    /// created here, is disposed in every case, even if DescribeHandler throws. URL, method,
    /// domain, body and size limit are not reset here.
    /// </summary>
    public IHttpRequestBuilder Create(HttpClientHandler? handler = null)
    {
        var requestHandler = handler ?? new HttpClientHandler();
        try
        {
            _handlerRequest = AppHttpClientFactory.DescribeHandler(requestHandler, _clientCertificate);
        }
        finally
        {
            requestHandler.Dispose();
        }
        _timeout = DefaultRequestTimeout;
        _headers.Clear();
        return this;
    }

    public IHttpRequestBuilder SetTimeout(TimeSpan timeout)
    {
        if (_handlerRequest == null)
        {
            throw new HttpRequestException("Using of Create() method is required!");
        }

        // Timeout.InfiniteTimeSpan (-1 ms) is accepted as "no timeout". Any other value must be
        // positive and fit in int milliseconds, the range CancelAfter accepts. For example, 30
        // days is 2,592,000,000 ms, which exceeds 2,147,483,647 and is rejected.
        if (timeout != Timeout.InfiniteTimeSpan)
        {
            var isLowerThanMinimum = timeout <= TimeSpan.Zero;
            var isHigherThanMaximum = timeout.TotalMilliseconds > int.MaxValue;

            if (isLowerThanMinimum || isHigherThanMaximum)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }
        }

        _timeout = timeout;
        return this;
    }

    public IHttpRequestBuilder Get(string url)
    {
        SetRequestParams(HttpMethod.Get, url);
        return this;
    }

    public IHttpRequestBuilder Post(string url)
    {
        SetRequestParams(HttpMethod.Post, url);
        return this;
    }

    public IHttpRequestBuilder Delete(string url)
    {
        SetRequestParams(HttpMethod.Delete, url);
        return this;
    }

    public IHttpRequestBuilder WithMethod(HttpMethod method, string url)
    {
        SetRequestParams(method, url);
        return this;
    }

    public IHttpRequestBuilder WithDomain(string domain)
    {
        _domain = domain;
        return this;
    }

    public IHttpRequestBuilder WithHeader(string name, string value)
    {
        if (_handlerRequest == null)
        {
            throw new HttpRequestException("Using of Create() method is required!");
        }

        // Checks the header by adding it to a throwaway request message. The pair is stored only
        // if that add succeeds, and it is re-added to the real request in SendAsync.
        using var request = new HttpRequestMessage();
        if (!request.Headers.TryAddWithoutValidation(name, value))
        {
            throw new HttpRequestException("Failed to add header \"" + name + "\"");
        }
        _headers.Add(new KeyValuePair<string, string>(name, value));
        
        return this;
    }

    public IHttpRequestBuilder WithJsonBody(object jsonObject, JsonSerializerOptions? serializerOptions = null)
    {
        // Options passed by the caller take precedence over the builder's defaults.
        var jsonString = JsonSerializer.Serialize(jsonObject, serializerOptions ?? _jsonSerializerOptions);
        // Each body setter replaces the previously stored body.
        _body = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
        return this;
    }
    
    public IHttpRequestBuilder WithFormDataBody(Dictionary<string, string> keyValuePairs)
    {
        _body = new FormUrlEncodedContent(keyValuePairs);
        return this;
    }

    public IHttpRequestBuilder WithUrlEncodedBody(string data, System.Text.Encoding encoding)
    {
        _body = new StringContent(data, encoding, "application/x-www-form-urlencoded");
        return this;
    }
    
    public IHttpRequestBuilder WithByteContent(byte[] content)
    {
        _body = new ByteArrayContent(content);
        return this;
    }

    public async Task<HttpResponseMessage> SendAsync(CancellationToken? cancellationToken = null)
    {
        if (string.IsNullOrEmpty(_url))
        {
            throw new HttpRequestException("Url cannot be empty!");
        }

        if (_handlerRequest == null)
        {
            throw new HttpRequestException("Using of Create() method is required!");
        }

        // Copying and clearing these fields makes each Create good for exactly one send; a second
        // SendAsync without Create fails the guard above.
        var handlerRequest = _handlerRequest;
        _handlerRequest = null;

        var maxResponseBytes = _maxResponseBytes;
        _maxResponseBytes = null;

        var callerToken = cancellationToken ?? CancellationToken.None;
        var timeout = _timeout;
        // The linked source fires on either the caller's token or the timeout. This lets the catch
        // below tell a timeout apart from a cancellation by the caller.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(callerToken);

        AppHttpClientFactory.RequestClient? client = null;
        var isSuccess = false;
        // With an infinite timeout, only the caller's token can cancel.
        if (timeout != Timeout.InfiniteTimeSpan)
        {
            timeoutSource.CancelAfter(timeout);
        }

        try
        {
            var fullUrl = RemoteDomainResolver.JoinUrl(_domain, _url);
            var request = new HttpRequestMessage
            {
                Method = _method,
                RequestUri = new Uri(fullUrl)
            };

            // A POST without a body still gets empty content, so the request carries an explicit
            // zero-length body.
            if (_body != null)
            {
                request.Content = _body;
            }
            else if (_method == HttpMethod.Post)
            {
                request.Content = new ByteArrayContent(Array.Empty<byte>());
            }

            foreach (var header in _headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Added after the custom headers. TryParseAdd skips the value without throwing if it
            // does not parse.
            request.Headers.UserAgent.TryParseAdd(GetUserAgent());
            
            HttpResponseMessage response;
            try
            {
                // ResponseContentRead buffers the whole response body before returning. The size
                // limit is applied by the client the factory builds.
                client = await AppHttpClientFactory.AcquireClientAsync(handlerRequest, maxResponseBytes, timeoutSource.Token).ConfigureAwait(false);
                response = await client.Client.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!callerToken.IsCancellationRequested && timeoutSource.IsCancellationRequested)
            {
                // Reached only when the linked source fired but the caller's token did not, which
                // means the timeout elapsed. It is rethrown in the same shape HttpClient uses for
                // its own timeouts, a TaskCanceledException wrapping a TimeoutException.
                throw new TaskCanceledException(
                    $"The request was canceled due to the configured HttpClient.Timeout of {timeout.TotalSeconds} seconds elapsing.",
                    new TimeoutException(ex.Message, ex));
            }

            // Non-success status codes are returned, not thrown, and are reported here with
            // isSuccess false.
            isSuccess = response.IsSuccessStatusCode;
            WeakReferenceMessenger.Default.Send(new RequestSentMessage(isSuccess));

            return response;
        }
        catch (Exception ex)
        {
            // Skips a second message when success was already reported before the exception.
            if (!isSuccess)
            {
                WeakReferenceMessenger.Default.Send(new RequestSentMessage(false));
            }

            ServiceLocator.Logger.LogError("An error occurred while sending the request: " + ex.Message + "\n" + ex.StackTrace);

            // Gets the caller's original nullable token, not the linked one.
            var classification = NetworkErrorClassifier.Classify(ex, cancellationToken);

            // This URL is built by trimming slashes rather than through JoinUrl. For example,
            // domain "a/" and path "/b" give "a/b".
            WeakReferenceMessenger.Default.Send(new ApiRequestFailedMessage(
                _domain.TrimEnd('/') + "/" + _url.TrimStart('/'),
                ApiErrorTitleFormatter.ExtractPath(_url),
                _method.Method,
                ex,
                classification.Category,
                classification.Stage,
                classification.OsError,
                classification.SocketErrorCode,
                classification.TlsError,
                classification.Cancelled));
            throw;
        }
        finally
        {
            // Only stream bodies are disposed after sending. Other body types stay on the builder
            // until Dispose, and the client is released on every path.
            if (_body is StreamContent streamContent)
            {
                streamContent.Dispose();
            }
            client?.Release();
        }
    }

    /// <summary>
    /// Combines the stored language setting, app version, OS name, installed UI language and local
    /// UTC offset into one header string.
    /// </summary>
    public static string GetUserAgent()
    {
        var lang = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
        return $"VPNGui/{Constants.AppVersion} (h-{lang}; {GetWindowsVersionString()}; {CultureInfo.InstalledUICulture.TwoLetterISOLanguageName}; {GetTimeZoneOffset()}) OpenVPN/2.5.6";
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Standard dispose pattern. The only resource released is the stored body.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _body?.Dispose();
            }
            _disposed = true;
        }
    }
    
    private void SetRequestParams(HttpMethod method, string url)
    {
        _method = method;
        _url = url;
    }

    private static string GetWindowsVersionString()
    {
        var osInfo = Environment.OSVersion;
        var version = osInfo.Version;

        var is64Bit = Environment.Is64BitOperatingSystem ? " x64" : " x86";

        // Windows 11 still reports major version 10, so the build number separates them:
        // 10.0.22631 gives "Windows 11 x64", while 10.0.19045 gives "Windows 10 x64". Non-Windows
        // platforms return the runtime's VersionString.
        if (osInfo.Platform == PlatformID.Win32NT)
        {
            return version.Major switch
            {
                10 => version.Build >= 22000 ? "Windows 11" + is64Bit : "Windows 10" + is64Bit,
                6 => version.Minor switch
                {
                    3 => "Windows 8.1" + is64Bit,
                    2 => "Windows 8" + is64Bit,
                    1 => "Windows 7" + is64Bit,
                    0 => "Windows Vista" + is64Bit,
                    _ => $"Windows NT {version.Major}.{version.Minor}.{version.Build}"
                },
                5 => version.Minor switch
                {
                    2 => "Windows Server 2003" + is64Bit,
                    1 => "Windows XP" + is64Bit,
                    0 => "Windows 2000",
                    _ => $"Windows NT {version.Major}.{version.Minor}.{version.Build}"
                },
                _ => $"Windows NT {version.Major}.{version.Minor}.{version.Build}"
            };
        }

        return osInfo.VersionString;
    }

    private static string GetTimeZoneOffset()
    {
        // Uses the offset in effect now, so daylight saving changes the result. For example,
        // +05:30 gives "+0530" and -08:00 gives "-0800".
        var utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

        var sign = utcOffset.Hours >= 0 ? "+" : "-";
        var hours = Math.Abs(utcOffset.Hours);
        var minutes = utcOffset.Minutes;

        return $"{sign}{hours:00}{minutes:00}";
    }
}

/*
 * Builds and sends one HTTP request through a fluent chain. The constructor sets a base domain and
 * JSON defaults. Create wraps a handler, with an optional proxy and client certificate, in a new
 * HttpClient. A verb method records a relative path, and a body method stores content. SendAsync
 * joins domain and path, adds a generated User-Agent, sends, and reports the outcome through the
 * weak-reference messenger. Create must run before SetTimeout, WithHeader or SendAsync, and
 * because SendAsync disposes the client afterwards, each Create call supports one send.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
namespace beltetro.ellaLin.Core.Services;
public class HttpRequestBuilder : IHttpRequestBuilder, IDisposable
{
    private bool _disposed;
    /// <summary>
    /// Relative path joined to _domain at send time; it stays empty until a verb method runs, and
    /// SendAsync throws while it is empty.
    /// </summary>
    private string _url;
    private string _domain;
    private HttpClient _httpClient;
    private HttpMethod _method;
    /// <summary>
    /// Holds only the most recently set body, since each body method overwrites it.
    /// </summary>
    private HttpContent _body;
    private JsonSerializerOptions _jsonSerializerOptions;
    private X509Certificate2? _clientCertificate;
    public HttpRequestBuilder(string domain)
    {
        _disposed = false;
        _url = string.Empty;
        _domain = domain;
        _method = HttpMethod.Get;
        // These defaults omit null properties and indent the output; they are used whenever
        // WithJsonBody gets no options of its own.
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };
    }
    public IHttpRequestBuilder WithClientCertificate(X509Certificate2 clientCertificate)
    {
        _clientCertificate = clientCertificate;
        return this;
    }
    /// <summary>
    /// Falls back to a fresh handler; the proxy and certificate settings below are written onto
    /// whichever handler is used, including one passed in by the caller.
    /// </summary>
    public IHttpRequestBuilder Create(HttpClientHandler? handler = null)
    {
        handler ??= new HttpClientHandler();
        // Proxy setup runs only when the handler already uses a proxy or the Xray provider reports
        // itself active.
        if (handler.UseProxy || ProviderLocator.XrayProvider.IsActive)
        {
            var proxy = handler.Proxy;
            // When the ProxyEnabled setting is on, its proxy replaces the handler's; if the result
            // is still null, the system proxy is tried next.
            if (SettingsProvider.Instance.GetSetting<bool>("ProxyEnabled", false))
            {
                proxy = ProviderLocator.ProxyProvider.CreateProxy();
            }
            proxy ??= ProviderLocator.ProxyProvider.CreateSystemProxy();
            if (proxy != null)
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }
            // With a proxy in place, server certificates are accepted only when the TLS check
            // reports no policy errors.
            if (handler.Proxy != null)
            {
                handler.ServerCertificateCustomValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None;
            }
        }
        // WithClientCertificate must be called before Create for the certificate to reach the
        // handler.
        if (_clientCertificate != null)
        {
            handler.ClientCertificates.Add(_clientCertificate);
        }
        _httpClient = new HttpClient(handler);
        return this;
    }
    /// <summary>
    /// The timeout applies to the current client only, so a later Create resets it.
    /// </summary>
    public IHttpRequestBuilder SetTimeout(TimeSpan timeout)
    {
        if (_httpClient == null)
        {
            throw new HttpRequestException("Using of Create() method is required!");
        }
        _httpClient.Timeout = timeout;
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
        // Headers live on the current client's DefaultRequestHeaders, so they must be added after
        // Create and are lost when Create runs again.
        if (_httpClient == null)
        {
            throw new HttpRequestException("Using of Create() method is required!");
        }
        if (!_httpClient.DefaultRequestHeaders.TryAddWithoutValidation(name, value))
        {
            throw new HttpRequestException($"Failed to add header \"{name}\"");
        }
        return this;
    }
    public IHttpRequestBuilder WithJsonBody(object jsonObject, JsonSerializerOptions? serializerOptions = null)
    {
        var jsonString = JsonSerializer.Serialize(jsonObject, serializerOptions ?? _jsonSerializerOptions);
        _body = new StringContent(jsonString, Encoding.UTF8, "application/json");
        return this;
    }
    public IHttpRequestBuilder WithFormDataBody(Dictionary<string, string> keyValuePairs)
    {
        _body = new FormUrlEncodedContent(keyValuePairs);
        return this;
    }
    public IHttpRequestBuilder WithUrlEncodedBody(string data, Encoding encoding)
    {
        _body = new StringContent(data, encoding, "application/x-www-form-urlencoded");
        return this;
    }
    public IHttpRequestBuilder WithByteContent(byte[] content)
    {
        _body = new ByteArrayContent(content);
        return this;
    }
    /// <summary>
    /// Validation happens before the try block, so an empty path or a missing client throws without
    /// sending a failure message.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(CancellationToken? cancellationToken = null)
    {
        if (string.IsNullOrEmpty(_url))
        {
            throw new HttpRequestException("Url cannot be empty!");
        }
        if (_httpClient == null)
        {
            throw new HttpRequestException("Using of Create() method is required!");
        }
        var isSuccess = false;
        try
        {
            var domain = _domain.TrimEnd('/');
            var url = _url.TrimStart('/');
            var request = new HttpRequestMessage
            {
                Method = _method,
                RequestUri = new Uri($"{domain}/{url}")
            };
            if (_body != null)
            {
                request.Content = _body;
            }
            else if (_method == HttpMethod.Post)
            {
                request.Content = new ByteArrayContent([]);
            }
            var userAgent = GetUserAgent();
            // TryParseAdd does not throw on a value it cannot parse; it only skips adding it.
            _httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
            var result = cancellationToken.HasValue
                ? await _httpClient.SendAsync(request, cancellationToken.Value)
                : await _httpClient.SendAsync(request);
            // This is set before the message goes out, so if anything after this point throws, the
            // catch block does not send a second, failed notice.
            isSuccess = result.IsSuccessStatusCode;
            WeakReferenceMessenger.Default.Send(new RequestSentMessage(isSuccess));
            return result;
        }
        catch (Exception exception)
        {
            if (!isSuccess)
            {
                WeakReferenceMessenger.Default.Send(new RequestSentMessage(false));
            }
            ServiceLocator.Logger.LogError($"An error occurred while sending the request: {exception.Message}\n{exception.StackTrace}");
            throw;
        }
        finally
        {
            // Only stream content is released here; any other body type stays held until Dispose.
            if (_body is StreamContent streamContent)
            {
                streamContent.Dispose();
            }
            // The client is disposed after every attempt, success or failure, so sending again
            // requires another Create.
            _httpClient.Dispose();
        }
    }
    public static string GetUserAgent()
    {
        // A missing CurrentLanguage setting leaves the part after "h-" empty.
        var language = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null);
        return $"VPNGui/{Constants.AppVersion} (h-{language}; {GetWindowsVersionString()}; {CultureInfo.InstalledUICulture.TwoLetterISOLanguageName}; {GetTimeZoneOffset()}) OpenVPN/2.5.6";
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The _disposed flag makes repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _body?.Dispose();
                _httpClient?.Dispose();
            }
            _disposed = true;
        }
    }
    private void SetRequestParams(HttpMethod method, string url)
    {
        _method = method;
        _url = url;
    }
    /// <summary>
    /// On NT platforms the OS version is mapped to a release name plus architecture, e.g.
    /// 10.0.22631 on 64-bit gives "Windows 11 x64" and 6.1 gives "Windows 7 x64". Unrecognised
    /// versions fall back to "Windows NT major.minor.build", and other platforms return the
    /// runtime's version string.
    /// </summary>
    private static string GetWindowsVersionString()
    {
        var os = Environment.OSVersion;
        var version = os.Version;
        var archSuffix = Environment.Is64BitOperatingSystem ? " x64" : " x86";

        return os.Platform == PlatformID.Win32NT ? version.Major switch
        {
            10 when version.Build >= 22000 => $"Windows 11{archSuffix}",
            10 => $"Windows 10{archSuffix}",
            6 => version.Minor switch
            {
                3 => $"Windows 8.1{archSuffix}",
                2 => $"Windows 8{archSuffix}",
                1 => $"Windows 7{archSuffix}",
                0 => $"Windows Vista{archSuffix}",
                _ => $"Windows NT {version.Major}.{version.Minor}.{version.Build}"
            },
            5 => version.Minor switch
            {
                2 => $"Windows Server 2003{archSuffix}",
                1 => $"Windows XP{archSuffix}",
                0 => $"Windows 2000",
                _ => $"Windows NT {version.Major}.{version.Minor}.{version.Build}"
            },
            _ => $"Windows NT {version.Major}.{version.Minor}.{version.Build}"
        } : os.VersionString;
    }
    /// <summary>
    /// Formats the local UTC offset as a sign plus four digits, e.g. −03:30 gives "-0330" and
    /// +05:45 gives "+0545"; a zero offset counts as "+".
    /// </summary>
    private static string GetTimeZoneOffset()
    {
        var utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
        return $"{(utcOffset >= TimeSpan.Zero ? "+" : "-")}{Math.Abs(utcOffset.Hours):00}{Math.Abs(utcOffset.Minutes):00}";
    }
}

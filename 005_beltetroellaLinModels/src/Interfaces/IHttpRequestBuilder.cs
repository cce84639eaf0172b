using System.Net.Http;

namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Builds one HTTP request step by step and sends it. Each With/Set call returns the builder.
/// </summary>
public interface IHttpRequestBuilder : IDisposable
{
   IHttpRequestBuilder Create(HttpClientHandler? handler = null);
   IHttpRequestBuilder WithMaxResponseSize(int maxBytes);
   IHttpRequestBuilder SetTimeout(TimeSpan timeout);
   IHttpRequestBuilder Get(string url);
   IHttpRequestBuilder Post(string url);
   IHttpRequestBuilder Delete(string url);
   IHttpRequestBuilder WithDomain(string domain);
   IHttpRequestBuilder WithFormDataBody(Dictionary<string, string> keyValuePairs);
   Task<HttpResponseMessage> SendAsync(CancellationToken? cancellationToken = null);
}

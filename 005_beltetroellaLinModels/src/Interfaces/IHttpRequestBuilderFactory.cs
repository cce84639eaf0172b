namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Hands out a new request builder for each request.
/// </summary>
public interface IHttpRequestBuilderFactory
{
   IHttpRequestBuilder Create();
}

/*
 * Builds a new HttpRequestBuilder on every Create call, passing it the ApiDomain setting looked up
 * from the shared settings provider.
 */
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Services;

public class HttpRequestBuilderFactory : IHttpRequestBuilderFactory
{
    public IHttpRequestBuilder Create()
    {
        return new HttpRequestBuilder(SettingsProvider.Instance.GetSetting<string>("ApiDomain"));
    }
}

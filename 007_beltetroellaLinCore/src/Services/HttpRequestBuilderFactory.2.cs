/*
 * Hands out a new request builder on every call, seeded with the ApiDomain setting as its base
 * domain.
 */
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Settings;
namespace beltetro.ellaLin.Core.Services;
public class HttpRequestBuilderFactory : IHttpRequestBuilderFactory
{
    public IHttpRequestBuilder Create()
    {
        return new HttpRequestBuilder(SettingsProvider.Instance.GetSetting<string>("ApiDomain", null)!);
    }
}

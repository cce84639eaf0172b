/*
 * Builds site URLs from an endpoint and opens them in the default browser. GetUrl joins the
 * endpoint to the WebsiteDomain setting when that is set. Otherwise it uses a default base URL
 * looked up by the Region setting. NavigateTo and GetUri both build on GetUrl and treat an empty
 * result as no URL.
 */
using System.Diagnostics;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class UrlProvider
{
    public bool NavigateTo(string endpoint, bool needUseLanguage = false)
    {
        var urlForNavigation = GetUrl(endpoint, needUseLanguage);
        // True whenever a URL could be built, even if launching it below fails; such a failure is
        // only logged.
        var result = string.IsNullOrEmpty(urlForNavigation) is false;

        if (result)
        {
            try
            {
                // The Uri constructor needs an absolute URL and throws otherwise; that exception
                // is caught and logged below.
                Process.Start(new ProcessStartInfo(new Uri(urlForNavigation).AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError("Error while navigating to the " + urlForNavigation + ". " + ex.Message);
            }
        }

        return result;
    }

    public string GetUrl(string endpoint, bool needUseLanguage = false)
    {
        if (needUseLanguage) //Option to formant endpoint with Language
        {
            var language = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
            if (string.IsNullOrEmpty(language) is false)
            {
                // The endpoint acts as a format string with the language as {0}; "/{0}/help" with
                // "de" becomes "/de/help". With no language set, the endpoint is used unchanged.
                endpoint = string.Format(endpoint, language);
            }
        }

        var urlForNavigation = string.Empty;

        // Priority to WebsiteDomain from config
        if (SettingsProvider.Instance.TryGetSetting("WebsiteDomain", out string? websiteDomain) &&
            string.IsNullOrWhiteSpace(websiteDomain) is false)
        {
            urlForNavigation = websiteDomain.TrimEnd('/') + "/" + endpoint.TrimStart('/');
        }
        else
        {
            // Using default domain
            var region = SettingsProvider.Instance.GetSetting<string?>("Region");
            if (Constants.DefaultSiteUrls.TryGetValue(region, out var baseUrl) && string.IsNullOrWhiteSpace(baseUrl) is false)
            {
                urlForNavigation = baseUrl.TrimEnd('/') + "/" + endpoint.TrimStart('/');
            }
        }
        
        return urlForNavigation;
    }

    public Uri? GetUri(string endpoint, bool needUseLanguage = false)
    {
        var url = GetUrl(endpoint, needUseLanguage);

        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // RelativeOrAbsolute lets a string without a scheme still produce a relative Uri instead
        // of null.
        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri) is false)
        {
            return null;
        }

        return uri;
    }
}

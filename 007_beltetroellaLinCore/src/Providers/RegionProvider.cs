/*
 * Resolves a region code for the app. A stored "Region" setting wins; otherwise a geo lookup
 * endpoint is queried over HTTP, and its JSON reply is reduced to one lowercase code, with codes
 * outside Constants.SupportedRegions mapped to "global". A freshly looked-up region is broadcast
 * as a ChangeSettingsMessage, and every failure ends as an empty string.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System.Text;
using System.Text.Json;

namespace beltetro.ellaLin.Core.Providers;

public class RegionProvider
{
    private const int MaxWaitSeconds = 3;

    public async Task<string> TrySetRegionWithDefaultDomainAsync()
    {
        string? region = SettingsProvider.Instance.GetSetting("Region", string.Empty);
        if (!string.IsNullOrWhiteSpace(region))
        {
            return region;
        }

        // Reached only when the stored setting is empty or whitespace.
        region = await GetRegionAsync("https://region-lookup.example/api/geoip.php?out=js");

        if (!string.IsNullOrWhiteSpace(region))
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Region", region));
            return region;
        }

        return string.Empty;
    }

    public async Task<string> GetRegionAsync(string url, bool needHandleError = false)
    {
        using HttpClient httpClient = new();

        string userAgent = HttpRequestBuilder.GetUserAgent();

        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
        // With a 3-second timeout, a slow lookup ends in the catch below, and the method returns
        // an empty string.
        httpClient.Timeout = TimeSpan.FromSeconds(MaxWaitSeconds);

        try
        {
            HttpResponseMessage response = await httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                byte[] responseBytes = await response.Content.ReadAsByteArrayAsync();
                string responseText = Encoding.UTF8.GetString(responseBytes);

                return ParseAndSaveRegion(responseText, needHandleError);
            }
        }
        catch (Exception)
        {
        }

        return string.Empty;
    }


    private string ParseAndSaveRegion(string json, bool needHandleError)
    {
        // Expects an object whose values are string arrays; malformed JSON throws here and is
        // swallowed by the caller's catch. For {"k":["DE"]}, the first array yields "de", which is
        // kept if supported and otherwise replaced by "global".
        Dictionary<string, string[]>? regionData = JsonSerializer.Deserialize<Dictionary<string, string[]>>(json);
        string[]? firstRegion = regionData?.Values.FirstOrDefault();
        
        if (firstRegion != null && firstRegion.Length > 0)
        {
            string region = firstRegion[0].ToLower();

            if (!Constants.SupportedRegions.Contains(region))
            {
                region = "global";
            }
            
            return region;
        }

        return string.Empty;
    }
}

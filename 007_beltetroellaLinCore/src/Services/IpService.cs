using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Ip;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Services;

/// <summary>
/// The address the program is seen from (the geo lookup of the API, answered as
/// { "address": ["country code", "country name"] } like the region lookup), the private addresses
/// of the current server and the change between them (its control API, signed in with the token of
/// the VPN authorization), and the IPv6 binding of the network adapters.
/// </summary>
public class IpService
{
    private const string GeoIpEndpoint = "/api/geoip.php?out=js";
    private const string ControlEndpoint = "/api.php";
    private const string Ipv6DisabledMarker = "ipv6_disabled";

    private readonly IHttpRequestBuilderFactory _requestBuilderFactory;
    private readonly ILogger _logger;
    private readonly object _refreshLock = new();
    private Task<(IpInfo? IpInfo, IpReceivedState State)>? _refresh;
    private int _ipv6Restored;

    public IpService(IHttpRequestBuilderFactory requestBuilderFactory, ILogger logger)
    {
        _requestBuilderFactory = requestBuilderFactory;
        _logger = logger;
    }

    public IpInfo? IpInfo { get; private set; }

    public List<IpListModel> PrivateIps { get; private set; } = [];

    /// <summary>
    /// A call without force joins a lookup that is still running; force always asks anew.
    /// </summary>
    public Task<(IpInfo? IpInfo, IpReceivedState State)> RefreshInfoAsync(bool force = false)
    {
        lock (_refreshLock)
        {
            if (force || _refresh is null || _refresh.IsCompleted)
            {
                _refresh = Task.Run(LookUpAsync);
            }

            return _refresh;
        }
    }

    private async Task<(IpInfo? IpInfo, IpReceivedState State)> LookUpAsync()
    {
        RetryPolicy policy = RetryTimeoutProvider.GeoIp;
        var timeouts = ProviderLocator.RetryTimeoutProvider;
        for (int attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            // Its receivers show attempts from the second on; the first clears the attempt shown.
            WeakReferenceMessenger.Default.Send(new RequestRetryAttemptMessage(attempt + 1, policy.MaxAttempts, GeoIpEndpoint, true, false, RequestRetryType.IpInfo));
            if (attempt > 0)
            {
                await Task.Delay(timeouts.GetRetryDelay(policy, attempt - 1));
            }

            try
            {
                using var builder = _requestBuilderFactory.Create();
                using var response = await builder.Create().SetTimeout(timeouts.GetTimeout(policy, attempt)).Get(GeoIpEndpoint).SendAsync();
                var answer = response.IsSuccessStatusCode ? await ResponseParser.DeserializeAsync<Dictionary<string, string[]>>(response) : null;
                if (answer?.FirstOrDefault() is { Key: { Length: > 0 } ip, Value: { Length: > 0 } country })
                {
                    IpInfo = new IpInfo(ip, country[0], country.Length > 1 ? country[1] : country[0], ip);
                    WeakReferenceMessenger.Default.Send(new IpReceivedMessage(IpInfo.CountryName, ip, IpInfo) { State = IpReceivedState.Received });
                    return (IpInfo, IpReceivedState.Received);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"IP lookup attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }
        }

        WeakReferenceMessenger.Default.Send(new IpReceivedMessage(string.Empty, string.Empty, null) { State = IpReceivedState.None });
        return (null, IpReceivedState.None);
    }

    /// <summary>
    /// Reads the private addresses that the current server offers to this sign-in.
    /// </summary>
    public async Task UpdatePrivateIpsAsync()
    {
        try
        {
            using var response = await SendControlAsync(new() { ["action"] = "private_ips" }, CancellationToken.None);
            var ips = response.IsSuccessStatusCode ? await ResponseParser.DeserializeAsync<List<string>>(response) : null;
            PrivateIps = ips?.Where(ip => !string.IsNullOrWhiteSpace(ip)).Select(ip => new IpListModel { Ip = ip }).ToList() ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogError("Reading the private IP addresses failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the current server to send this connection out through the given address.
    /// </summary>
    public async Task<bool> ChangeIpAsync(string ip, CancellationToken cancellationToken)
    {
        // Tried by the change-IP policy: a failed answer or a failed attempt is tried again after
        // its delay, and the last attempt's answer or exception goes to the caller.
        RetryPolicy policy = RetryTimeoutProvider.ChangeIp;
        var timeouts = ProviderLocator.RetryTimeoutProvider;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await SendControlAsync(new() { ["action"] = "change_ip", ["ip"] = ip }, cancellationToken, timeouts.GetTimeout(policy, attempt));
                _logger.LogInformation($"Change of the IP address, attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
                if (response.IsSuccessStatusCode || attempt == policy.MaxAttempts - 1)
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex) when (attempt < policy.MaxAttempts - 1 && !cancellationToken.IsCancellationRequested)
            {
                _logger.LogError($"Change of the IP address, attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }

            await Task.Delay(timeouts.GetRetryDelay(policy, attempt), cancellationToken);
        }
    }

    private async Task<HttpResponseMessage> SendControlAsync(Dictionary<string, string> form, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        form["auth"] = SettingsProvider.Instance.GetSetting("AuthToken", string.Empty);
        using var builder = _requestBuilderFactory.Create();
        var request = builder.Create();
        return await (timeout is { } limit ? request.SetTimeout(limit) : request)
            .WithDomain(VpnApiEndpointResolver.GetCurrentServerApiBaseUrl())
            .Post(ControlEndpoint)
            .WithFormDataBody(form)
            .SendAsync(cancellationToken);
    }

    /// <summary>
    /// Turns the IPv6 binding of every adapter on or off. While it is off a marker file stays, so
    /// a session that ends unexpectedly is undone at the next start.
    /// </summary>
    public void SetIpv6State(bool enabled)
    {
        var marker = Path.Combine(Constants.AppDataVersionFolder, Ipv6DisabledMarker);
        if (!RunPowerShell((enabled ? "Enable" : "Disable") + "-NetAdapterBinding -Name '*' -ComponentID ms_tcpip6"))
        {
            return;
        }

        if (enabled)
        {
            File.Delete(marker);
        }
        else
        {
            Directory.CreateDirectory(Constants.AppDataVersionFolder);
            File.WriteAllText(marker, string.Empty);
        }
    }

    public void RestoreIpv6AdaptersOnce()
    {
        if (Interlocked.Exchange(ref _ipv6Restored, 1) == 0 && File.Exists(Path.Combine(Constants.AppDataVersionFolder, Ipv6DisabledMarker)))
        {
            SetIpv6State(true);
        }
    }

    private bool RunPowerShell(string command)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -Command \"{command}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            process?.WaitForExit();
            return process?.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError($"'{command}' failed: {ex.Message}");
            return false;
        }
    }
}

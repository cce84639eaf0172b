/*
 * Tracks network state for the whole process in static fields: a hashed fingerprint of the active
 * adapters and the last known internet reachability. The static constructor starts watching on
 * first use of the class. Each OS address or availability notification recomputes the fingerprint,
 * then probes the internet, raising events only for values that changed, except
 * NetworkStatusChanged, which fires after every notification.
 */
using beltetro.ellaLin.Core.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace beltetro.ellaLin.Infrastructure.Utils
{
    public static class NetworkWatcher
    {
        private static string _lastNetworkId;
        /// <summary>
        /// Starts null, so the first completed probe always differs and raises
        /// InternetStatusChanged once.
        /// </summary>
        private static bool? _lastInternetStatus;
        private static bool _isRunning;

        public static event Action NetworkStatusChanged;
        public static event Action<bool> InternetStatusChanged;
        public static event Action<string> NetworkIdentifierChanged;

        static NetworkWatcher()
        {
            Start();
        }

        private static void Start()
        {
            if (_isRunning) return;

            _lastNetworkId = GetCurrentNetworkIdentifier();
            // Fire-and-forget: the probe finishes later, so handlers attached right after first
            // use may still receive the initial status.
            _ = CheckInternet();

            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;

            _isRunning = true;
        }

        private static async void OnNetworkChanged(object sender, EventArgs e)
        {
            var currentIdentifier = GetCurrentNetworkIdentifier();

            // A null identifier means no active adapter or a failed lookup; two nulls compare
            // equal, so staying offline raises nothing.
            if (_lastNetworkId != currentIdentifier)
            {
                _lastNetworkId = currentIdentifier;
                NetworkIdentifierChanged?.Invoke(currentIdentifier);
            }

            // The identifier event is raised before the probe is awaited; NetworkStatusChanged
            // comes last, once reachability is up to date.
            await CheckInternet();
            NetworkStatusChanged?.Invoke();
        }

        private static async Task CheckInternet()
        {
            var isAvailable = await IsInternetAvailableAsync();

            if (_lastInternetStatus != isAvailable)
            {
                _lastInternetStatus = isAvailable;
                InternetStatusChanged?.Invoke(isAvailable);
            }
        }

        public static string GetCurrentNetworkIdentifier()
        {
            try
            {
                // Получаем все активные адаптеры, кроме loopback и туннелей
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                              && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                              && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(ni =>
                    {
                        var mac = ni.GetPhysicalAddress().ToString(); // физический адрес
                        var dns = ni.GetIPProperties().DnsSuffix ?? ""; // DNS суффикс
                        return $"{ni.Id}_{mac}_{dns}";
                    })
                    .OrderBy(x => x);

                if (!interfaces.Any())
                    return null;

                // Объединяем все идентификаторы и считаем хеш
                var combinedIdentifier = string.Join(";", interfaces);

                using var sha256 = SHA256.Create();
                // Base64 of the 32-byte digest: the same adapter set gives the same string, while
                // a changed adapter id, MAC or DNS suffix gives a new one.
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedIdentifier)));
            }
            catch (Exception ex)
            {
                LogError($"NetworkWatcher: failed to get the network identifier: {ex.Message}");
                return null;
            }
        }

        public static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using var client = AppHttpClientFactory.CreateClient(timeout: TimeSpan.FromSeconds(2));
                using var response = await client.GetAsync("https://clients3.google.com/generate_204");
                // Only 204 No Content counts as online; any other status, such as 200, returns
                // false, and timeouts or network errors land in the catch.
                return response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                LogInformation($"NetworkWatcher: internet check failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Both log helpers swallow every exception, so a missing or failing logger never breaks
        /// network tracking.
        /// </summary>
        private static void LogInformation(string message)
        {
            try { ServiceLocator.Logger.LogInformation(message); }
            catch (Exception) { }
        }

        private static void LogError(string message)
        {
            try { ServiceLocator.Logger.LogError(message); }
            catch (Exception) { }
        }
    }
}

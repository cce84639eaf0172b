/*
 * Watches the machine's network state and reports changes through three static events. The static
 * constructor runs Start on first use of the type. Start takes a fingerprint of the active
 * interfaces, starts an internet probe without waiting for it, and subscribes to the system's
 * address and availability notifications. Each notification recomputes the fingerprint and raises
 * NetworkIdentifierChanged when it differs. It then awaits a fresh probe, which raises
 * InternetStatusChanged only when reachability flips. Last, it raises NetworkStatusChanged every
 * time.
 */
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
        public static event Action NetworkStatusChanged;

        public static event Action<bool> InternetStatusChanged;

        public static event Action<string> NetworkIdentifierChanged;

        private static string _lastNetworkId;

        /// <summary>
        /// Null until the first probe finishes, so the first probe result always counts as a change
        /// and is reported.
        /// </summary>
        private static bool? _lastInternetStatus;

        private static bool _isRunning;

        static NetworkWatcher()
        {
            Start();
        }

        private static void Start()
        {
            if (_isRunning)
                return;

            _lastNetworkId   = GetCurrentNetworkIdentifier();
            _ = CheckInternet();

            NetworkChange.NetworkAddressChanged      += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;

            _isRunning       = true;
        }

        /// <summary>
        /// This is async void because it is an event handler. NetworkStatusChanged is raised only
        /// after the probe completes, so any InternetStatusChanged for the same event has already
        /// fired.
        /// </summary>
        private static async void OnNetworkChanged(object sender, EventArgs e)
        {
            string current   = GetCurrentNetworkIdentifier();

            if (_lastNetworkId != current)
            {
                _lastNetworkId = current;
                NetworkIdentifierChanged?.Invoke(current);
            }

            await CheckInternet();
            NetworkStatusChanged?.Invoke();
        }

        private static async Task CheckInternet()
        {
            bool isOnline    = await IsInternetAvailableAsync();

            if (_lastInternetStatus != isOnline)
            {
                _lastInternetStatus = isOnline;
                InternetStatusChanged?.Invoke(isOnline);
            }
        }

        public static string GetCurrentNetworkIdentifier()
        {
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                              && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                              && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(ni =>
                    {
                        string id  = ni.Id;
                        string mac = ni.GetPhysicalAddress().ToString();
                        string dns = ni.GetIPProperties().DnsSuffix ?? "";
                        return $"{id}_{mac}_{dns}";
                    })
                    .OrderBy(x => x)
                    .ToList();

                // No qualifying interface, or any exception below, yields null, and two nulls
                // compare equal in OnNetworkChanged.
                if (!interfaces.Any())
                    return null;

                string raw = string.Join(";", interfaces);

                using var sha256 = SHA256.Create();
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(raw)));
            }
            catch
            {
                return null;
            }
        }

        public static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using var client            = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                using var response          = await client.GetAsync("https://clients3.google.com/generate_204");
                // True only for an HTTP 204 reply within two seconds; any other status, a timeout
                // or a network error counts as offline.
                return response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch
            {
                return false;
            }
        }
    }
}

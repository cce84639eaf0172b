using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using VpnManager.Abstracts.Interfaces;

namespace VpnManager.OpenVPN.Core.Tap
{
    /// <summary>
    /// Keeps one WinTUN adapter of the application (fixed name and GUID) through wintun.dll.
    /// An adapter created here lives while its handle is open: closing the handle removes it.
    /// </summary>
    public sealed class WintunAdapterController : IDisposable
    {
        private readonly string _adapterName;
        private readonly string _tunnelType;
        private readonly ILogger? _logger;
        private readonly object _lock = new object();
        private Guid _adapterGuid;
        private IntPtr _adapter;

        public WintunAdapterController(string adapterName, Guid adapterGuid, string tunnelType, ILogger? logger = null)
        {
            _adapterName = adapterName;
            _adapterGuid = adapterGuid;
            _tunnelType = tunnelType;
            _logger = logger;
        }

        /// <summary>
        /// Opens the adapter, creating it when it does not exist. False, with the reason in
        /// <paramref name="error"/>, when wintun.dll cannot provide it.
        /// </summary>
        public bool EnsureAdapter(ref string? error)
        {
            lock (_lock)
            {
                try
                {
                    if (_adapter != IntPtr.Zero && IsWintunAdapterPresent(_adapterName, out _))
                    {
                        return true;
                    }

                    CloseAdapter();
                    _adapter = WintunOpenAdapter(_adapterName);
                    if (_adapter == IntPtr.Zero)
                    {
                        Log($"Creating WinTUN adapter '{_adapterName}'.");
                        _adapter = WintunCreateAdapter(_adapterName, _tunnelType, ref _adapterGuid);
                    }

                    if (_adapter == IntPtr.Zero)
                    {
                        error = $"WinTUN adapter '{_adapterName}' could not be created (error {Marshal.GetLastWin32Error()}).";
                        Log(error);
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    error = $"WinTUN adapter '{_adapterName}' is unavailable: {ex.Message}";
                    Log(error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes the adapter this controller holds. False, with the reason in
        /// <paramref name="error"/>, when an adapter of that name is still there afterwards.
        /// </summary>
        public bool RemoveOwnedAdapters(string reason, ref string? error)
        {
            lock (_lock)
            {
                Log($"Removing WinTUN adapter '{_adapterName}' ({reason}).");
                try
                {
                    CloseAdapter();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }

                if (IsWintunAdapterPresent(_adapterName, out _))
                {
                    error = $"WinTUN adapter '{_adapterName}' is still present.";
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Whether a network interface with this name exists; <paramref name="details"/> says what
        /// was found.
        /// </summary>
        public static bool IsWintunAdapterPresent(string adapterName, out string? details)
        {
            NetworkInterface? adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(a => string.Equals(a.Name, adapterName, StringComparison.OrdinalIgnoreCase));
            details = adapter == null
                ? $"WinTUN adapter '{adapterName}' was not found."
                : $"Adapter '{adapter.Name}' ({adapter.Description}) is {adapter.OperationalStatus}.";
            return adapter != null;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                CloseAdapter();
            }
        }

        private void CloseAdapter()
        {
            if (_adapter != IntPtr.Zero)
            {
                WintunCloseAdapter(_adapter);
                _adapter = IntPtr.Zero;
            }
        }

        private void Log(string message)
        {
            _logger?.Log($"[Wintun] {message}");
        }

        [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WintunCreateAdapter(string name, string tunnelType, ref Guid requestedGuid);

        [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WintunOpenAdapter(string name);

        [DllImport("wintun.dll", SetLastError = true)]
        private static extern void WintunCloseAdapter(IntPtr adapter);
    }
}

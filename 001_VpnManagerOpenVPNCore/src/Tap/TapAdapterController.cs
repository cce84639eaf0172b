/*
 * Keeps the legacy TAP-Windows API as stubs. DeleteTapAdapter always throws NotSupportedException,
 * and the rest is a static adapter name with an optional logger hook, a plain adapter record, and
 * two status checks on that record.
 */
using System;
using System.Net.NetworkInformation;

namespace VpnManager.OpenVPN.Core.Tap
{
    [Obsolete("TAP-Windows support was removed. OpenVpnClient uses WinTUN natively.")]
    public static class TapAdapterController
    {
        internal static readonly string TapAdapterName = "TAP-Windows Adapter";

        internal delegate void LogDelegate(string message, string prefix = "[OpenVPN]", string? fileName = null);

        /// <summary>
        /// Null by default; the static setter lets callers attach a logging callback.
        /// </summary>
        internal static LogDelegate? Logger { get; set; }

        public static void DeleteTapAdapter(string ovpnFolderPath, string adapterName)
        {
            throw new NotSupportedException(
                "Legacy TAP adapter management is no longer supported. WinTUN adapters are managed natively by OpenVpnClient.");
        }
    }

    internal class TapNetworkAdapter
    {
        internal string? Guid { get; set; }
        internal string? Name { get; set; }
        internal string? DisplayName { get; set; }
        internal int ConnectionStatus { get; set; }

        public TapNetworkAdapter(string? guid, string? name, string? displayName, int connectionStatus)
        {
            Guid = guid;
            Name = name;
            DisplayName = displayName;
            ConnectionStatus = connectionStatus;
        }
    }

    internal static class TapAdapterExtensions
    {
        /// <summary>
        /// This returns true only when ConnectionStatus equals 7; any other value, including 2,
        /// returns false.
        /// </summary>
        internal static bool IsReadyToConnect(this TapNetworkAdapter adapter)
        {
            return adapter.ConnectionStatus == 7;
        }

        /// <summary>
        /// This returns true only for a ConnectionStatus of 2, so no single status satisfies both
        /// checks.
        /// </summary>
        internal static bool IsBusy(this TapNetworkAdapter adapter)
        {
            return adapter.ConnectionStatus == 2;
        }
    }
}

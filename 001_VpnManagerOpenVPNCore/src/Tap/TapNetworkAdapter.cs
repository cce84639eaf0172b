/*
 * Holds a snapshot of one virtual network interface as listed by TapAdapterController, and
 * classifies it by ConnectionStatus. Only two exact values count: 2 means busy and 7 means ready
 * to connect; any other value is neither.
 */
namespace VpnManager.OpenVPN.Core.Tap
{
    internal class TapNetworkAdapter
    {
        internal string Guid { get; set; }
        internal string Name { get; set; }
        internal string DisplayName { get; set; }
        internal int ConnectionStatus { get; set; }

        public TapNetworkAdapter(string guid, string name, string displayName, int connectionStatus)
        {
            Guid = guid;
            Name = name;
            DisplayName = displayName;
            ConnectionStatus = connectionStatus;
        }
    }

    internal static class TapAdapterExtensions
    {
        internal static bool IsReadyToConnect(this TapNetworkAdapter adapter)
        {
            return adapter.ConnectionStatus == 7;
        }

        internal static bool IsBusy(this TapNetworkAdapter adapter)
        {
            return adapter.ConnectionStatus == 2;
        }
    }
}

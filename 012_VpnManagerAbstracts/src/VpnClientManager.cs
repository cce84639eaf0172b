using VpnManager.Abstracts.Entities;

namespace VpnManager.Abstracts
{
    /// <summary>
    /// Holds one client per protocol and passes their reports on. One client may stand under
    /// several protocols: its states are passed on once per protocol, each with that protocol as
    /// sender, and its byte counts once.
    /// </summary>
    public class VpnClientManager : IVpnClientManager
    {
        private readonly Dictionary<VpnProtocol, IVpnClient> _clients = new();

        public event EventHandler<VpnState>? VpnStateChanged;
        public event EventHandler<BytesResponseEventArgs>? VpnBytesReceived;

        public void RegisterClient(VpnProtocol protocol, IVpnClient client)
        {
            bool isKnownClient = _clients.ContainsValue(client);
            _clients[protocol] = client;

            client.StateReceived += (_, state) => VpnStateChanged?.Invoke(protocol, state);
            if (!isKnownClient)
            {
                client.BytesReceived += (_, args) => VpnBytesReceived?.Invoke(client, args);
            }
        }

        public IVpnClient? GetClient(VpnProtocol protocol)
        {
            return _clients.TryGetValue(protocol, out IVpnClient? client) ? client : null;
        }

        public VpnClient<TConfig>? GetClient<TConfig>(VpnProtocol protocol)
        {
            return GetClient(protocol) as VpnClient<TConfig>;
        }
    }
}

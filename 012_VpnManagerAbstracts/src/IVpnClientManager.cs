using VpnManager.Abstracts.Entities;

namespace VpnManager.Abstracts
{
    public interface IVpnClientManager
    {
        /// <summary>
        /// Raised with the protocol the reporting client is registered under as sender.
        /// </summary>
        event EventHandler<VpnState> VpnStateChanged;
        event EventHandler<BytesResponseEventArgs> VpnBytesReceived;

        void RegisterClient(VpnProtocol protocol, IVpnClient client);
        IVpnClient? GetClient(VpnProtocol protocol);
        VpnClient<TConfig>? GetClient<TConfig>(VpnProtocol protocol);
    }
}

using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;

namespace VpnManager.Abstracts
{
    /// <summary>
    /// What the <see cref="VpnClientManager"/> and its callers use of a client, whatever its config.
    /// </summary>
    public interface IVpnClient : IDisposable
    {
        VpnState State { get; }

        /// <summary>
        /// Milliseconds between <see cref="BytesReceived"/> reports; zero or less turns them off.
        /// </summary>
        int BytesStatsInterval { set; }

        event EventHandler<VpnState> StateReceived;
        event EventHandler<BytesResponseEventArgs> BytesReceived;

        void Disconnect();
        void RequestState();
        void EnableNativeLogging(string fileName, ILogger? logger = null);
        void DisableNativeLogging();
    }
}

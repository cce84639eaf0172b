using VpnManager.Abstracts.Entities;

namespace VpnManager.Native.Infrastructure
{
    /// <summary>
    /// One L2TP or PPTP session: the server to dial, the account's user name and password, and the
    /// pre-shared key that only L2TP uses.
    /// </summary>
    public class NativeVpnConfig
    {
        public NativeVpnConfig(string serverIp, VpnProtocol protocol, string userName, string password, string preSharedKey)
        {
            ServerIp = serverIp;
            Protocol = protocol;
            UserName = userName;
            Password = password;
            PreSharedKey = preSharedKey;
        }

        public string ServerIp { get; }

        /// <summary>
        /// <see cref="VpnProtocol.L2TP"/> or <see cref="VpnProtocol.PPTP"/>.
        /// </summary>
        public VpnProtocol Protocol { get; }

        public string UserName { get; }
        public string Password { get; }
        public string PreSharedKey { get; }
    }
}

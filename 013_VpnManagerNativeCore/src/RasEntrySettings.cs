using VpnManager.Abstracts.Entities;
using VpnManager.Native.Infrastructure;

namespace VpnManager.Native.Core
{
    /// <summary>
    /// What the client writes into its RAS phonebook entry for one session (the RASENTRY fields it
    /// sets), the pre-shared key it stores for the entry, and the credentials it dials with.
    /// </summary>
    public class RasEntrySettings
    {
        public const string VpnDeviceType = "vpn";
        public const int EntryTypeVpn = 2;          // RASET_Vpn
        public const int FramingPpp = 1;            // RASFP_Ppp
        public const int NetProtocolIp = 0x4;       // RASNP_Ip
        public const int EncryptionRequired = 1;    // ET_Require
        public const int StrategyPptpOnly = 1;      // VS_PptpOnly
        public const int StrategyL2tpOnly = 3;      // VS_L2tpOnly

        public const uint RemoteDefaultGateway = 0x00000010;    // RASEO_RemoteDefaultGateway
        public const uint RequireEncryptedPw = 0x00000400;      // RASEO_RequireEncryptedPw
        public const uint RequireDataEncryption = 0x00001000;   // RASEO_RequireDataEncryption
        public const uint RequireMsChap2 = 0x20000000;          // RASEO_RequireMsCHAP2
        public const uint DontNegotiateMultilink = 0x00000004;  // RASEO2_DontNegotiateMultilink
        public const uint UsePreSharedKey = 0x00000010;         // RASEO2_UsePreSharedKey

        public string PhoneNumber { get; private init; }
        public string DeviceName { get; private init; }
        public int VpnStrategy { get; private init; }
        public uint Options { get; private init; }
        public uint Options2 { get; private init; }

        /// <summary>
        /// Stored for the entry with RasSetCredentials; null when the protocol takes none.
        /// </summary>
        public string? PreSharedKey { get; private init; }

        public string UserName { get; private init; }
        public string Password { get; private init; }

        /// <summary>
        /// All traffic goes through the tunnel, signed in with MS-CHAP v2 and encrypted; L2TP
        /// runs over IPsec with the config's pre-shared key, PPTP over MPPE without one.
        /// </summary>
        public static RasEntrySettings For(NativeVpnConfig config)
        {
            bool isL2tp = config.Protocol switch
            {
                VpnProtocol.L2TP => true,
                VpnProtocol.PPTP => false,
                _ => throw new ArgumentOutOfRangeException(nameof(config), config.Protocol, "Only L2TP and PPTP are dialed through RAS.")
            };

            return new RasEntrySettings
            {
                PhoneNumber = config.ServerIp,
                DeviceName = isL2tp ? "WAN Miniport (L2TP)" : "WAN Miniport (PPTP)",
                VpnStrategy = isL2tp ? StrategyL2tpOnly : StrategyPptpOnly,
                Options = RemoteDefaultGateway | RequireEncryptedPw | RequireMsChap2 | RequireDataEncryption,
                Options2 = isL2tp ? DontNegotiateMultilink | UsePreSharedKey : DontNegotiateMultilink,
                PreSharedKey = isL2tp ? config.PreSharedKey : null,
                UserName = config.UserName ?? string.Empty,
                Password = config.Password ?? string.Empty
            };
        }
    }
}

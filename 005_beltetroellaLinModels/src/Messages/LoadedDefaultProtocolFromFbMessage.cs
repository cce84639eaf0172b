/*
 * Immutable record carrying the default VPN protocol that was loaded.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;
public record LoadedDefaultProtocolFromFbMessage(VpnProtocol Protocol);

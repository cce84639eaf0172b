/*
 * Record carrying a VPN protocol value, with value-based equality from the record type.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public record LoadedDefaultProtocolFromFbMessage(VpnProtocol Protocol);

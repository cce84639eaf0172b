using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Infrastructure.Extensions;

public static class ServiceModelExtensions
{
    public static bool SupportsCurrentObfuscation(this Service service, VpnProtocol protocol, bool obfuscationCheck)
    {
        if (protocol == VpnProtocol.Wireguard || protocol == VpnProtocol.AmneziaWG)
        {
            return true;
        }

        return !obfuscationCheck || service.Obfuscation != null;
    }
}

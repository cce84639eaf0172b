namespace beltetro.ellaLin.Models.Enums;

public enum VpnProtocol
{
}

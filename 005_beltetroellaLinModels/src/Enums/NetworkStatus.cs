namespace beltetro.ellaLin.Models.Enums;

public enum NetworkStatus
{
}

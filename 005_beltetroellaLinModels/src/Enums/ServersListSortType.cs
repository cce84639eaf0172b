namespace beltetro.ellaLin.Models.Enums;

public enum ServersListSortType
{
}

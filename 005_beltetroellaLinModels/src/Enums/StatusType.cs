namespace beltetro.ellaLin.Models.Enums;

public enum StatusType
{
}

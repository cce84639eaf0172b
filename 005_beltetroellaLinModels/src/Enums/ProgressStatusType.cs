namespace beltetro.ellaLin.Models.Enums;

public enum ProgressStatusType
{
}

namespace beltetro.ellaLin.Models.Enums;

public enum AuthState
{
}

namespace beltetro.ellaLin.Models.Enums;

public enum Encryption
{
}

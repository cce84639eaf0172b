namespace beltetro.ellaLin.Models;

public enum ApiErrorCategory
{
}

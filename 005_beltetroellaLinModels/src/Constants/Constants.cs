namespace beltetro.ellaLin.Models.Constants;

public static class Constants
{
}

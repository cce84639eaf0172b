namespace beltetro.ellaLin.Models.Enums;

public enum RequestRetryType
{
   None
}

namespace beltetro.ellaLin.Models.Enums;

public enum PingIconState
{
   Ready
}

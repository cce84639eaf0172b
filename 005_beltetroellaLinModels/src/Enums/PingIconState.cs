namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Icon of a server in the speed test: Ready shows the server's own icon, the other states the
/// ping icon. Default and Unknown stand for the same value as Ready.
/// </summary>
public enum PingIconState
{
   Ready = 0,
   Loading,
   HoveredNotActive,
   Connected,

   Default = Ready,
   Unknown = Ready
}

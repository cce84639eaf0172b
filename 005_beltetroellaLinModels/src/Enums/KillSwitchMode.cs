namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// When the kill switch blocks traffic; the "KillSwitch" setting stores it as a byte. OnLaunch
/// blocks always, OnConnect only while a connection is up or failing. The second names stand for
/// the same values.
/// </summary>
public enum KillSwitchMode : byte
{
   Off = 0,
   OnLaunch,
   OnConnect,

   Never = Off,
   AlwaysOn = OnLaunch,
   OnlyWhenProtocolFails = OnConnect
}

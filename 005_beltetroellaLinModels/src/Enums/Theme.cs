namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Colour theme; the "CurrentTheme" setting stores it as an int. Auto follows Windows. The second
/// names stand for the same values.
/// </summary>
public enum Theme
{
   Light = 0,
   Dark,
   Auto,

   NormalTheme = Light,
   DarkTheme = Dark
}

namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Which server the program connects to on its own; the "Autoconnect" setting stores it as a byte
/// and reads 0 when it is absent. The second names stand for the same values.
/// </summary>
public enum AutoconnectMode : byte
{
   Never = 0,
   Optimal,
   Selected,

   None = Never,
   Off = Never,
   Fastest = Optimal,
   Optimum = Optimal,
   Nearest = Optimal,
   SelectedServer = Selected,
   Specific = Selected
}

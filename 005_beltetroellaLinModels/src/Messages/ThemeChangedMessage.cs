using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

/// <summary>
/// Sent after the colour theme changed. NormalTheme is the theme now chosen (Auto stays Auto);
/// previousTheme is read by no receiver.
/// </summary>
public class ThemeChangedMessage(Theme normalTheme, Theme previousTheme)
{
   public Theme NormalTheme { get; } = normalTheme;
}

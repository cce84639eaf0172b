using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

/// <summary>
/// A Button that is completely decorative and invisible to UIA.
/// Blocks AutomationProperties.ControlTypeOverride from re-exposing.
/// </summary>
public class DecorativeButton : Button
{
    protected override AutomationPeer? OnCreateAutomationPeer()
    {
        return new DecorativeButtonAutomationPeer(this);
    }
}

/// <summary>
/// Keeps the button out of both the control and content views whatever is set in XAML, so screen
/// readers skip it while it still acts as a button.
/// </summary>
public class DecorativeButtonAutomationPeer : ButtonAutomationPeer
{
    public DecorativeButtonAutomationPeer(Button owner) : base(owner)
    {
    }

    protected override bool IsControlElementCore() => false;
    protected override bool IsContentElementCore() => false;
}

using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

/// <summary>
/// An Image that is completely decorative and invisible to UIA.
/// Blocks AutomationProperties.ControlTypeOverride from re-exposing.
/// </summary>
public class DecorativeImage : Image
{
    protected override AutomationPeer? OnCreateAutomationPeer()
    {
        return new DecorativeImageAutomationPeer(this);
    }
}

/// <summary>
/// Takes the image out of both automation views, so screen readers never announce it even when XAML
/// sets automation properties on it.
/// </summary>
public class DecorativeImageAutomationPeer : ImageAutomationPeer
{
    public DecorativeImageAutomationPeer(Image owner) : base(owner)
    {
    }

    protected override bool IsControlElementCore() => false;
    protected override bool IsContentElementCore() => false;
}

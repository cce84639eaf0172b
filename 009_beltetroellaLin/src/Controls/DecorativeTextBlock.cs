using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

/// <summary>
/// A TextBlock that is completely decorative and invisible to UIA.
/// Unlike TextBlock (which has TextBlockAutomationPeer that IsControlElement="False" 
/// cannot suppress), this class blocks all AutomationProperties.ControlTypeOverride,
/// keeping its text hidden from screen readers.
/// </summary>
public class DecorativeTextBlock : TextBlock
{
    protected override AutomationPeer? OnCreateAutomationPeer()
    {
        return new DecorativeTextBlockAutomationPeer(this);
    }
}

/// <summary>
/// The text still shows on screen but is absent from the automation tree. Meaningful text has to be
/// exposed some other way.
/// </summary>
public class DecorativeTextBlockAutomationPeer : TextBlockAutomationPeer
{
    public DecorativeTextBlockAutomationPeer(TextBlock owner) : base(owner)
    {
    }

    /// <summary>
    /// Completely invisible to UIA - even if XAML tries to set ControlTypeOverride.
    /// </summary>
    protected override bool IsControlElementCore() => false;

    /// <summary>
    /// Not a content element either - cannot be discovered via UIA navigation.
    /// </summary>
    protected override bool IsContentElementCore() => false;
}

/*
 * Hides an ItemsControl and everything inside it from UI Automation. Its peer reports itself as
 * neither a control nor a content element and returns no children.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

/// <summary>
/// An ItemsControl that is completely decorative and invisible to UIA.
/// Blocks AutomationProperties.ControlTypeOverride from re-exposing.
/// </summary>
public class DecorativeItemsControl : ItemsControl
{
    protected override AutomationPeer? OnCreateAutomationPeer()
    {
        return new DecorativeItemsControlAutomationPeer(this);
    }
}

public class DecorativeItemsControlAutomationPeer : FrameworkElementAutomationPeer
{
    public DecorativeItemsControlAutomationPeer(FrameworkElement owner) : base(owner)
    {
    }

    protected override bool IsControlElementCore() => false;
    protected override bool IsContentElementCore() => false;

    /// <summary>
    /// Returning null ends the automation tree here, so item containers cannot be reached through
    /// this element.
    /// </summary>
    protected override List<AutomationPeer>? GetChildrenCore()
    {
        return null;
    }
}

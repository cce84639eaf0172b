/*
 * A Button whose automation peer reports it as a toggle tied to the enclosing PingFilterControl's
 * selection.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls
{
    public class PingFilterButton : Button
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new PingFilterButtonAutomationPeer(this);
        }
    }
}

using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Button that stays announced as a button while exposing no UIA children.
    /// </summary>
    public class AccessibleLeafButton : System.Windows.Controls.Button
    {
        /// <inheritdoc/>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleLeafButtonAutomationPeer(this);
        }
    }

    /// <summary>
    /// Automation peer for AccessibleLeafButton: declares no children.
    /// </summary>
    public class AccessibleLeafButtonAutomationPeer : ButtonAutomationPeer
    {
        public AccessibleLeafButtonAutomationPeer(Button owner) : base(owner)
        { }

        /// <inheritdoc/>
        protected override List<AutomationPeer> GetChildrenCore()
        {
            // Null reports no children, hiding inner content from assistive tools while the base
            // peer keeps the button control type and invoke support.
            return null;
        }
    }
}

using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls
{
    public class SegmentButton : Button
    {
        /// <summary>
        /// Segmented casts the found peer to this type, so toggle events are raised only for this
        /// button.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Custom peer implements IToggleProvider for real TogglePattern support
            return new SegmentButtonAutomationPeer(this);
        }
    }
}

/*
 * Automation peer for SegmentButton that adds the Toggle pattern on top of the button behavior.
 * The toggle state is never stored. Each query walks up the visual tree to the nearest Segmented
 * and compares its SelectedItem with the button's Tag. Toggle sets that SelectedItem to the Tag,
 * and the Segmented then raises the change notifications.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls
{
    // Implements IToggleProvider so screen readers can toggle via spacebar and raise selection change events.
    public class SegmentButtonAutomationPeer : ButtonAutomationPeer, IToggleProvider
    {
        public SegmentButtonAutomationPeer(SegmentButton owner) : base(owner) { }

        /// <summary>
        /// Returns this peer for the Toggle pattern and defers every other pattern to the button
        /// peer.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
        {
            return patternInterface == PatternInterface.Toggle ? this : base.GetPattern(patternInterface);
        }

        public System.Windows.Automation.ToggleState ToggleState
        {
            // Derived from parent Segmented's SelectedItem.
            get
            {
                Segmented? parent = FindOwnerSegmented();
                // The static Equals treats two nulls as equal, so an untagged button reports On
                // while nothing is selected; without a Segmented ancestor the state is Off.
                return parent != null && Equals(parent.SelectedItem, ((SegmentButton)Owner).Tag)
                    ? System.Windows.Automation.ToggleState.On
                    : System.Windows.Automation.ToggleState.Off;
            }
        }

        public void Toggle()
        {
            Segmented? parent = FindOwnerSegmented();
            // Toggling never turns a segment off: calling it on the selected button sets the same
            // item again.
            if (parent != null)
                parent.SelectedItem = ((SegmentButton)Owner).Tag;
        }

        private Segmented? FindOwnerSegmented()
        {
            System.Windows.DependencyObject? parent = Owner;
            // The search starts at the owner button itself and yields null once GetParent reaches
            // the root.
            while (parent != null && parent is not Segmented)
                parent = VisualTreeHelper.GetParent(parent);
            return parent as Segmented;
        }
    }
}

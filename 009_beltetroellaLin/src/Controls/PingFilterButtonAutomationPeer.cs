/*
 * Exposes a ping filter button to UI Automation as a toggle. It is On when the nearest
 * PingFilterControl above it has the button's Tag as SelectedItem, and Toggle selects that Tag.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;
using System.Windows;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Реализует IToggleProvider для кнопок фильтрации ping.
    /// Экранный читатель анонсирует состояния: "нажата/не нажата".
    /// </summary>
    public class PingFilterButtonAutomationPeer : ButtonAutomationPeer, IToggleProvider
    {
        public PingFilterButtonAutomationPeer(PingFilterButton owner) : base(owner) { }

        public override object? GetPattern(PatternInterface patternInterface)
        {
            // This peer answers the Toggle pattern; every other pattern goes to the base button
            // peer.
            if (patternInterface == PatternInterface.Toggle)
                return this;
            return base.GetPattern(patternInterface);
        }

        public ToggleState ToggleState
        {
            get
            {
                var owner = FindOwnerControl();
                // Reports Off when no owning control is found or when SelectedItem does not Equal
                // the Tag.
                if (owner != null && Equals(owner.SelectedItem, ((PingFilterButton)Owner).Tag))
                    return ToggleState.On;
                return ToggleState.Off;
            }
        }

        public void Toggle()
        {
            var owner = FindOwnerControl();
            // This only ever selects; toggling a button that is already selected leaves it On.
            if (owner != null)
                owner.SelectedItem = ((PingFilterButton)Owner).Tag;
        }

        private PingFilterControl? FindOwnerControl()
        {
            // Starts at the button itself and climbs the visual tree; returns null if no
            // PingFilterControl lies above it.
            DependencyObject? parent = Owner;
            while (parent != null)
            {
                if (parent is PingFilterControl ctrl)
                    return ctrl;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}

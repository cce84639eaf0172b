using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Accessible ListView using AccessibleListViewItem containers.
    /// </summary>
    public class AccessibleListView : ListView
    {
        /// <inheritdoc/>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AccessibleListViewItem();
        }

        /// <inheritdoc/>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Only this type is used as is; plain ListViewItem items get wrapped, so every row
            // gets these settings.
            return item is AccessibleListViewItem;
        }
    }

    /// <summary>
    /// ListViewItem that is not a tab stop and is not exposed as a control element.
    /// </summary>
    public class AccessibleListViewItem : ListViewItem
    {
        public AccessibleListViewItem()
        {
            IsTabStop = false;
        }

        /// <inheritdoc/>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleListViewItemAutomationPeer(this);
        }
    }

    /// <summary>
    /// Automation peer for AccessibleListViewItem that is inaccessible as UI element.
    /// </summary>
    public class AccessibleListViewItemAutomationPeer : FrameworkElementAutomationPeer
    {
        public AccessibleListViewItemAutomationPeer(FrameworkElement owner) : base(owner)
        { }

        /// <inheritdoc/>
        protected override bool IsControlElementCore()
        {
            // False keeps the row out of the UI Automation control view, so screen readers don't
            // announce it as its own control.
            return false;
        }
    }
}

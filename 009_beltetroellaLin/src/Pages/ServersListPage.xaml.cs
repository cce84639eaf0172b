/*
 * Adds keyboard navigation and screen reader announcements to a server list page. When keyboard
 * focus enters ServersListBox from outside, it is sent to the first item. On rows whose data is a
 * Server and that are not inside a ServersExpander, Up/Down, Enter/Space, Right and Tab are
 * handled here. Focus moves and item lookups are queued at Input priority so that containers
 * created by ScrollIntoView exist before they are searched. Favorite and sort changes raise UI
 * Automation notifications at Background priority, so the text reflects the state after the click
 * or command has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace beltetro.ellaLin.Pages
{
    /// <summary>
    /// Interaction logic for ServersListPage.xaml
    /// </summary>
    public partial class ServersListPage : UserControl
    {
        public ServersListPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Queued at Input priority. The control is made focusable for a moment so Focus can
        /// succeed, then MoveFocus with First moves focus to its first focusable descendant.
        /// </summary>
        public void FocusInitialElement()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                var oldFocusable = Focusable;
                Focusable = true;
                Focus();
                MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                // Restoring the saved value keeps the control itself out of keyboard navigation if
                // it was not focusable before.
                Focusable = oldFocusable;
            }));
        }

        /// <summary>
        /// Redirects focus only when it enters the list from outside and the last input came from
        /// the keyboard.
        /// </summary>
        private void ServersListBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is not DependencyObject newTarget || !IsWithin(newTarget, ServersListBox))
            {
                return;
            }

            // A focus change between elements already inside the list returns here, so arrow key
            // movement between rows is not undone.
            if (e.OldFocus is DependencyObject oldTarget && IsWithin(oldTarget, ServersListBox))
            {
                return;
            }

            // A mouse click leaves focus on the element that was clicked.
            if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice)
            {
                return;
            }

            // Deferred so the current focus change finishes first and FocusFirstListItem then
            // replaces it.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(FocusFirstListItem));
        }

        private void FocusFirstListItem()
        {
            if (ServersListBox.Items.Count == 0)
            {
                return;
            }

            // With a virtualized list, the container for index 0 may not exist until scrolled into
            // view, so the lookup is queued after this call.
            ServersListBox.ScrollIntoView(ServersListBox.Items[0]);

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                // If no container was generated, focus stays where it landed.
                if (ServersListBox.ItemContainerGenerator.ContainerFromIndex(0) is not ListBoxItem container)
                {
                    return;
                }

                // A row holding a toggle named ExpanderToggleButton gets focus on that toggle.
                // Otherwise the ListBoxItem itself is focused.
                var toggle = FindChild<System.Windows.Controls.Primitives.ToggleButton>(container, "ExpanderToggleButton");
                if (toggle is not null)
                {
                    toggle.Focus();
                    Keyboard.Focus(toggle);
                    return;
                }

                container.Focus();
                Keyboard.Focus(container);
            }));
        }

        /// <summary>
        /// Handles keys only on flat rows. Focus anywhere inside a ServersExpander is left to that
        /// control.
        /// </summary>
        private void ServersListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is not DependencyObject focused)
            {
                return;
            }

            if (FindAncestor<ServersExpander>(focused) is not null)
            {
                return;
            }

            var flatRow = FindAncestorListBoxItem(focused);
            // The row must be a ListBoxItem whose DataContext is a Server, or the key passes
            // through unhandled.
            if (flatRow?.DataContext is not Server server)
            {
                return;
            }

            switch (e.Key)
            {
                // If the window has no ConnectButton, the key is not handled and normal Tab
                // navigation applies. Shift+Tab leaves the list backward from ServersListBox
                // itself. Tab jumps straight to the connect button, skipping the remaining rows.
                case Key.Tab:
                {
                    var connectButton = FindConnectButton();
                    if (connectButton is null)
                    {
                        return;
                    }
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    {
                        ServersListBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                    }
                    else
                    {
                        FocusConnectButton(connectButton);
                    }
                    e.Handled = true;
                    break;
                }
                // Marked handled even at the first or last row, so focus stays put instead of
                // moving by default navigation.
                case Key.Down:
                    MoveFlatFocus(flatRow, 1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveFlatFocus(flatRow, -1);
                    e.Handled = true;
                    break;
                // Both keys run the row's main command rather than toggling list selection.
                case Key.Enter:
                case Key.Space:
                    InvokeFlatRow(flatRow);
                    e.Handled = true;
                    break;
                case Key.Right:
                    ToggleFlatRowFavorite(flatRow, server);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// IndexFromContainer returns -1 for an element that is not one of this list's containers.
        /// For example, on row 0 with delta -1, next is -1 and nothing happens. On the last row
        /// with delta 1, next equals Items.Count and is rejected.
        /// </summary>
        private void MoveFlatFocus(ListBoxItem current, int delta)
        {
            var index = ServersListBox.ItemContainerGenerator.IndexFromContainer(current);
            if (index < 0)
            {
                return;
            }

            var next = index + delta;
            if (next < 0 || next >= ServersListBox.Items.Count)
            {
                return;
            }

            ServersListBox.ScrollIntoView(ServersListBox.Items[next]);

            // Looked up after ScrollIntoView for the same reason as in FocusFirstListItem.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (ServersListBox.ItemContainerGenerator.ContainerFromIndex(next) is ListBoxItem item)
                {
                    item.Focus();
                    Keyboard.Focus(item);
                }
            }));
        }

        /// <summary>
        /// Takes the first Button in depth-first visual order whose AutomationId is not
        /// FavoriteToggleButton. It runs the command only when CanExecute returns true. No button
        /// or no command means nothing happens.
        /// </summary>
        private static void InvokeFlatRow(ListBoxItem row)
        {
            var button = FindVisualChildren<Button>(row)
                .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) != "FavoriteToggleButton");
            if (button?.Command?.CanExecute(button.CommandParameter) == true)
            {
                button.Command.Execute(button.CommandParameter);
            }
        }

        /// <summary>
        /// Announces only after the command has executed. IsFavorite is read later, at Background
        /// priority.
        /// </summary>
        private void ToggleFlatRowFavorite(ListBoxItem row, Server server)
        {
            var button = FindVisualChildren<Button>(row)
                .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "FavoriteToggleButton");
            if (button?.Command?.CanExecute(button.CommandParameter) != true)
            {
                return;
            }
            button.Command.Execute(button.CommandParameter);
            AnnounceFavoriteToggle(button, server);
        }

        /// <summary>
        /// Searches the whole visual tree of the hosting window, not just this page. Returns null
        /// when the page is not in a window.
        /// </summary>
        private System.Windows.FrameworkElement FindConnectButton()
        {
            return Window.GetWindow(this) is { } window ? FindByName(window, "ConnectButton") : null;
        }

        /// <summary>
        /// ConnectButton may be a container. Its first focusable Button descendant is preferred,
        /// with the element itself as fallback.
        /// </summary>
        private static void FocusConnectButton(System.Windows.FrameworkElement connectButton)
        {
            var button = FindVisualChildren<Button>(connectButton)
                .FirstOrDefault(b => b.Focusable);
            if (button is not null)
            {
                button.Focus();
                Keyboard.Focus(button);
            }
            else
            {
                connectButton.Focus();
                Keyboard.Focus(connectButton);
            }
        }

        /// <summary>
        /// Checks the starting node first, so a node that is already a T is returned. Returns null
        /// after passing the visual root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            while (node is not null && node is not T)
            {
                node = VisualTreeHelper.GetParent(node);
            }
            return node as T;
        }

        private static ListBoxItem FindAncestorListBoxItem(DependencyObject node)
        {
            while (node is not null && node is not ListBoxItem)
            {
                node = VisualTreeHelper.GetParent(node);
            }
            return node as ListBoxItem;
        }

        /// <summary>
        /// Depth-first pre-order search of descendants. The root itself is never matched, and the
        /// first match found is returned.
        /// </summary>
        private static System.Windows.FrameworkElement FindByName(DependencyObject root, string name)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is System.Windows.FrameworkElement element && element.Name == name)
                {
                    return element;
                }

                var match = FindByName(child, name);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazy depth-first pre-order enumeration that excludes the parent. Callers using
        /// FirstOrDefault stop the walk at the first match.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent is null) yield break;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    yield return match;
                }
                foreach (var nested in FindVisualChildren<T>(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// True when node is the ancestor itself or the ancestor appears anywhere on its visual
        /// parent chain.
        /// </summary>
        private static bool IsWithin(DependencyObject node, DependencyObject ancestor)
        {
            while (node is not null)
            {
                if (ReferenceEquals(node, ancestor))
                {
                    return true;
                }
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        /// <summary>
        /// Matches on Name alone, then casts the element to T. The parent is not itself a
        /// candidate.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent is null)
            {
                return null;
            }

            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is System.Windows.FrameworkElement element && element.Name == childName)
                {
                    return (T)child;
                }

                var match = FindChild<T>(child, childName);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        private void AlphabeticSortButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // Background priority runs after pending input and data binding work, so
            // SortDirectionText is read after the click has been processed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                var name = AutomationProperties.GetName(button);
                var direction = ViewModelLocator.ServersViewModel.SortDirectionText;

                // With a name of "Sort" and a direction of "Ascending" this gives "Sort,
                // Ascending". An empty or null direction gives only the name.
                var announcement = string.IsNullOrEmpty(direction) ? name : $"{name}, {direction}";
                var peer = UIElementAutomationPeer.FromElement(button);
                // With MostRecent, a newer notification with the same activity id replaces one
                // still pending, so rapid clicks announce only the latest state.
                peer?.RaiseNotificationEvent(
                    AutomationNotificationKind.ActionCompleted,
                    AutomationNotificationProcessing.MostRecent,
                    announcement,
                    "serversSortChanged");
            }));
        }

        /// <summary>
        /// Performs no toggle itself. It only queues the announcement for the optimal server, using
        /// IsFavorite as read later.
        /// </summary>
        private void OptimalFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            AnnounceFavoriteToggle(sender as Button, ViewModelLocator.ServersViewModel.OptimalServer);
        }

        /// <summary>
        /// Right arrow on the optimal server button toggles its favorite state through
        /// FavoriteViewModel. Without an optimal server the key is left unhandled.
        /// </summary>
        private void OptimalServerButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Right)
            {
                return;
            }

            var server = ViewModelLocator.ServersViewModel.OptimalServer;
            if (server is null)
            {
                return;
            }

            ViewModelLocator.FavoriteViewModel.ToggleStateCommand.Execute(server);
            AnnounceFavoriteToggle(sender as Button, server);
            e.Handled = true;
        }

        /// <summary>
        /// A null button or server returns without announcing. The message key is chosen when the
        /// queued work runs, after the toggle. For example, IsFavorite true selects
        /// AddedToFavoritesString.
        /// </summary>
        private void AnnounceFavoriteToggle(Button button, BaseServer server)
        {
            if (button is null || server is null)
            {
                return;
            }

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                var templateKey = server.IsFavorite
                    ? "AddedToFavoritesString"
                    : "RemovedFromFavoritesString";

                // A missing resource or one whose text is empty produces no notification.
                if (Application.Current.TryFindResource(templateKey)?.ToString() is not { Length: > 0 } message)
                {
                    return;
                }

                var peer = UIElementAutomationPeer.FromElement(button);
                peer?.RaiseNotificationEvent(
                    AutomationNotificationKind.ActionCompleted,
                    AutomationNotificationProcessing.MostRecent,
                    message,
                    "favoriteToggled");
            }));
        }
    }
}

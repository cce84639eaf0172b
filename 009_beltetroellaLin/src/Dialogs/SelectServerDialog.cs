/*
 * Runs the server selection dialog and adds keyboard and screen-reader support on top of its
 * template. OnApplyTemplate hooks the sort button, whose click is followed by an announcement of
 * the new sort order. It also hooks the list box, whose PreviewKeyDown turns Up/Down, Enter/Space
 * and Right into focus moves, row activation and favorite toggling for plain rows. Rows inside a
 * ServersExpander are left to their own handling. Dismiss clears the shared AutomationViewModel
 * search text before closing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Infrastructure.Extensions;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;
using Binding = System.Windows.Data.Binding;

namespace beltetro.ellaLin.Dialogs;

public class SelectServerDialog : BaseDialogControl<bool>, ISelectServerDialog
{
    #region Fields

    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();
    private ListBox? _listBox;

    #endregion

    // Opening the selector does not read out the whole server list.
    protected override bool AnnouncesFullContent => false;

    /// <summary>Put keyboard focus in the search box when the selector opens.</summary>
    protected override UIElement? GetInitialFocusOverride()
        => this.GetDescendantsOfType<TextBox>().FirstOrDefault();

    public override async Task<DialogResult> ShowAsync(bool parameter)
    {
        return await base.ShowAsync(parameter);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild("SortButton") is Button sortButton)
        {
            sortButton.Click += OnSortButtonClick;
        }

        if (GetTemplateChild("ListBox") is ListBox listBox)
        {
            _listBox = listBox;
            // PreviewKeyDown tunnels before the ListBox's own key handling, so setting Handled
            // keeps the ListBox from also moving its selection.
            listBox.PreviewKeyDown += OnListPreviewKeyDown;
        }

        _applyTemplateTaskSource.TrySetResult(true);
    }

    public override void Dismiss()
    {
        // The search text would otherwise still be there on the next open, so it is cleared explicitly.
        if (ViewModelLocator.AutomationViewModel is { } viewModel)
        {
            viewModel.SearchText = string.Empty;
        }

        base.Dismiss();
    }

    private void OnSortButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // The list reorders on the same click, so the announcement trails the update by one
        // dispatcher turn — otherwise the peer still describes the old order.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            var name = AutomationProperties.GetName(button);
            var sortDirection = ViewModelLocator.AutomationViewModel.SortDirectionText;
            // For example, a button named "Sort" with direction text "A–Z" announces "Sort, A–Z";
            // with empty direction text only the name is read.
            var status = string.IsNullOrEmpty(sortDirection) ? name : $"{name}, {sortDirection}";

            var peer = UIElementAutomationPeer.FromElement(button);
            // MostRecent with a fixed activity id means only the newest of several quick sort
            // announcements needs to be read.
            peer?.RaiseNotificationEvent(
                    AutomationNotificationKind.ActionCompleted,
                    AutomationNotificationProcessing.MostRecent,
                    status,
                    "serversSortChanged");
        }));
    }

    private void OnListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed inside a ServersExpander, or with no focused element, fall through to
        // normal handling.
        if (Keyboard.FocusedElement is not DependencyObject focused ||
            FindAncestor<ServersExpander>(focused) is not null)
        {
            return;
        }

        // Only focused rows whose DataContext is a Server are handled; every other key target
        // keeps its default behavior.
        if (FindAncestorListBoxItem(focused) is not { DataContext: Server server } row ||
            _listBox is null)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                MoveFlatFocus(row, +1);
                e.Handled = true;
                break;

            case Key.Up:
                MoveFlatFocus(row, -1);
                e.Handled = true;
                break;

            case Key.Enter:
            case Key.Space:
                InvokeFlatRow(row);
                e.Handled = true;
                break;

            case Key.Right:
                ToggleFlatRowFavorite(row, server);
                e.Handled = true;
                break;
        }
    }

    private void MoveFlatFocus(ListBoxItem current, int delta)
    {
        if (_listBox is null)
        {
            return;
        }

        // IndexFromContainer returns -1 for a container that does not belong to this list, which
        // ends the move.
        var index = _listBox.ItemContainerGenerator.IndexFromContainer(current);
        if (index < 0)
        {
            return;
        }

        var next = index + delta;
        // There is no wrap at either end: Up on index 0 or Down on the last row does nothing, yet
        // the caller still marks the key handled.
        if (next < 0 || next >= _listBox.Items.Count)
        {
            return;
        }

        // If the target row has no container yet, scrolling it into view lets one be generated;
        // the focus step is queued so it runs after that.
        _listBox.ScrollIntoView(_listBox.Items[next]);

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_listBox.ItemContainerGenerator.ContainerFromIndex(next) is ListBoxItem item)
            {
                item.Focus();
                Keyboard.Focus(item);
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private static void InvokeFlatRow(ListBoxItem row)
    {
        // The row body is the first button that is not the favorite toggle.
        var activator = FindVisualChildren<Button>(row)
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) != "FavoriteToggleButton");

        // Nothing happens when the button has no command or when CanExecute returns false.
        if (activator?.Command?.CanExecute(activator.CommandParameter) == true)
        {
            activator.Command.Execute(activator.CommandParameter);
        }
    }

    private void ToggleFlatRowFavorite(ListBoxItem row, Server server)
    {
        var toggle = FindVisualChildren<Button>(row)
            .FirstOrDefault(b => AutomationProperties
                    .GetAutomationId(b) == "FavoriteToggleButton");

        if (toggle?.Command?.CanExecute(toggle.CommandParameter) != true)
        {
            return;
        }

        toggle.Command.Execute(toggle.CommandParameter);

        // By now the command has flipped the flag - announce what the user's keystroke DID.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The key follows the flag after the toggle: true announces the added text, false the
            // removed text, and a missing resource announces nothing.
            var key = server.IsFavorite ? "AddedToFavoritesString" : "RemovedFromFavoritesString";
            var status = Application.Current.TryFindResource(key)?.ToString();

            if (string.IsNullOrEmpty(status))
            {
                return;
            }

            var peer = UIElementAutomationPeer.FromElement(row);
            peer?.RaiseNotificationEvent(
                    AutomationNotificationKind.ActionCompleted,
                    AutomationNotificationProcessing.MostRecent,
                    status,
                    "favoriteToggled");
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Walks visual parents starting with the node itself, so a node that already is a T is
    /// returned; reaching the root gives null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject node) where T : DependencyObject
    {
        for (; node is not null && node is not T; node = VisualTreeHelper.GetParent(node))
        {
        }

        return node as T;
    }

    private static ListBoxItem? FindAncestorListBoxItem(DependencyObject node)
    {
        for (; node is not null && node is not ListBoxItem; node = VisualTreeHelper.GetParent(node))
        {
        }

        return node as ListBoxItem;
    }

    /// <summary>
    /// Depth-first pre-order: each child is yielded before its own descendants, and a child's whole
    /// subtree comes before its later siblings.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? depObj) where T : DependencyObject
    {
        if (depObj is null)
        {
            yield break;
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);

            if (child is T t)
            {
                yield return t;
            }

            foreach (var descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Pages;

public partial class FavouriteServersPage : UserControl
{
    public FavouriteServersPage()
    {
        InitializeComponent();
    }

    public void FocusInitialElement()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (ViewModelLocator.FavoriteViewModel.FavoriteServers.Count == 0)
            {
                HandleEmptyState();
                return;
            }

            // Focus the first item in the list
            var firstItem = FavoriteServersListBox.ItemContainerGenerator
                .ContainerFromIndex(0) as ListBoxItem;
            if (firstItem != null)
            {
                firstItem.Focus();
                Keyboard.Focus(firstItem);
            }
        }));
    }

    private void OnListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var listBoxItem = FindAncestorListBoxItem(e.OriginalSource as DependencyObject);
        if (listBoxItem?.DataContext is not Server server)
            return;

        if (e.Key is Key.Return or Key.Space)
        {
            ViewModelLocator.ServersViewModel.ConnectFromListCommand.Execute(server);
            e.Handled = true;
        }
        else if (e.Key is Key.Right or Key.Delete)
        {
            RemoveFavorite(server);
            e.Handled = true;
        }
    }

    private void RemoveFavorite(Server server)
    {
        var removedIndex = FavoriteServersListBox.Items.IndexOf(server);

        ViewModelLocator.FavoriteViewModel.ToggleStateCommand.Execute(server);

        var removedText = Application.Current.TryFindResource("RemovedFromFavoritesString")
            ?.ToString();
        if (!string.IsNullOrEmpty(removedText))
            RaiseNotification($"{removedText}, {server.Name}", "favoriteRemoved");

        RestoreFocusAfterRemoval(removedIndex);
    }

    private void RestoreFocusAfterRemoval(int removedIndex)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            var count = FavoriteServersListBox.Items.Count;
            if (count == 0)
            {
                HandleEmptyState();
                return;
            }

            var targetIndex = removedIndex >= count ? count - 1 : removedIndex;
            var next = FavoriteServersListBox.ItemContainerGenerator
                .ContainerFromIndex(targetIndex) as ListBoxItem;
            if (next != null)
            {
                next.Focus();
                Keyboard.Focus(next);
            }
        }));
    }

    private void HandleEmptyState()
    {
        var empty = Application.Current.TryFindResource("NotAnyFavoriteServersString")?.ToString();
        var hint = Application.Current.TryFindResource("AddFavoriteServersString")?.ToString();

        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(empty)) sb.Append(empty);
        if (!string.IsNullOrEmpty(hint))
        {
            if (sb.Length > 0) sb.Append(". ");
            sb.Append(hint);
        }

        var message = sb.Length > 0 ? sb.ToString() : null;
        if (!string.IsNullOrEmpty(message))
            RaiseNotification(message, "favoritesEmpty");

        FocusFavoritesNavButton();
    }

    private void FocusFavoritesNavButton()
    {
        var shell = Window.GetWindow(this);
        if (shell == null) return;

        var navButton = FindByAutomationId(shell, "FavoritesNavButton");
        if (navButton != null)
        {
            navButton.Focus();
            Keyboard.Focus(navButton);
        }
    }

    private void RaiseNotification(string message, string activityId)
    {
        if (string.IsNullOrEmpty(message))
            return;

        var peer = UIElementAutomationPeer.FromElement(this);
        if (peer != null)
            peer.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent,
                message,
                activityId);
    }

    private static ListBoxItem? FindAncestorListBoxItem(DependencyObject? source)
    {
        while (source != null && source is not ListBoxItem)
            source = VisualTreeHelper.GetParent(source);
        return source as ListBoxItem;
    }
    
    private static UIElement? FindByAutomationId(DependencyObject root, string automationId)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is UIElement element &&
                System.Windows.Automation.AutomationProperties.GetAutomationId(element) == automationId)
                return element;

            var found = FindByAutomationId(child, automationId);
            if (found != null) return found;
        }
        return null;
    }
}

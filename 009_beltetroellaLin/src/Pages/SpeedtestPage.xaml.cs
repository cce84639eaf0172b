/*
 * Code-behind for the speed test server list. It turns a filter selection into a server ordering
 * pushed to the shared SpeedtestViewModel, switches server icons on hover, and announces sort
 * changes to screen readers. Every filter change, including the selection present at construction,
 * goes through ApplyServerSort. ApplyServerSort resets the view model's column sort and then
 * replaces the displayed servers. The last applied filter is kept in _currentFilterType.
 */
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Логика взаимодействия для SpeedtestPage.xaml
/// </summary>
public partial class SpeedtestPage : UserControl, INotifyPropertyChanged
{
    // Добавляем поле для хранения текущего типа фильтра
    private FilterEnum _currentFilterType = FilterEnum.None;

    public SpeedtestPage()
    {
        InitializeComponent();

        // Добавляем обработчик для PingFilterControl
        PingFilterControl.SelectionChanged += PingFilterControl_SelectionChanged;

        // Если есть сохраненный тип фильтра, применяем сортировку
        if (PingFilterControl.SelectedItem is ObservableString<FilterEnum> selectedItem
            && _currentFilterType != selectedItem.AdditionalData)
        {
            // At this point _currentFilterType is still None, so a sort runs here unless the
            // initial selection is itself the None filter.
            var pingType = selectedItem.AdditionalData;
            ApplyServerSort(pingType);
        }
    }

    #region Button Event Handlers

    private void Button_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Button button && button.DataContext is ServersPingModel server)
        {
            // Connected servers keep their icon. Other servers show the hover icon and go back to
            // Unknown on leave, whatever state they had before.
            if (server.IconState != PingIconState.Connected)
            {
                server.IconState = PingIconState.HoveredNotActive;
            }
        }
    }

    private void Button_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Button button && button.DataContext is ServersPingModel server)
        {
            if (server.IconState != PingIconState.Connected)
            {
                server.IconState = PingIconState.Unknown;
            }
        }
    }

    private void SortButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        // Deferred to Background priority so SortDirectionText is read after higher-priority work
        // from this click, such as the button's command, has run. For example, base name "Sort by
        // ping" with text "ascending" is announced as "Sort by ping, ascending".
        Dispatcher.BeginInvoke(() =>
        {
            var baseName = AutomationProperties.GetName(button);
            var sortDirectionText = ViewModelLocator.SpeedtestViewModel.SortDirectionText;

            string announcement = string.IsNullOrEmpty(sortDirectionText)
                ? baseName
                : $"{baseName}, {sortDirectionText}";

            var peer = UIElementAutomationPeer.FromElement(button);
            // Without a peer nothing is announced. MostRecent with the fixed activity id lets a
            // newer sort announcement replace a pending one.
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.MostRecent,
                announcement,
                "speedtestSortChanged");
        }, DispatcherPriority.Background);
    }
    #endregion

    #region Filter Event Handlers

    private void PingFilterControl_SelectionChanged(object sender, EventArgs e)
    {
        if (PingFilterControl.SelectedItem is ObservableString<FilterEnum> selectedItem)
        {
            var pingType = selectedItem.AdditionalData;
            ApplyServerSort(pingType);
        }
    }

    private void ApplyServerSort(FilterEnum filter)
    {
        _currentFilterType = filter;
        var viewModel = ViewModelLocator.SpeedtestViewModel;

        viewModel.SortType = SpeedtestSortType.Default;
        viewModel.SortOrder = System.Windows.Forms.SortOrder.None;

        // The column sort is reset on every call. Country then sorts ascending by location through
        // the view model, MinPing ascending by MinMs, and DownloadSpeed descending by Mbps. Any
        // other value, such as None, leaves the displayed list unchanged.
        switch (filter)
        {
            case FilterEnum.Country:
                var sortedByLocation =
                    viewModel.GetSortedServersByLocation(System.Windows.Forms.SortOrder.Ascending);
                viewModel.UpdateDisplayedServers(sortedByLocation);
                break;
            case FilterEnum.MinPing:
                var sortedByMinPing = viewModel.Servers.OrderBy(s => s.MinMs).ToList();
                viewModel.UpdateDisplayedServers(sortedByMinPing);
                break;
            case FilterEnum.DownloadSpeed:
                var sortedByDownloadSpeed = viewModel.Servers.OrderByDescending(s => s.Mbps).ToList();
                viewModel.UpdateDisplayedServers(sortedByDownloadSpeed);
                break;
        }
    }

    #endregion

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

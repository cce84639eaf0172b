/*
 * Reorders the speed test view model's displayed server list by the filter chosen in
 * PingFilterControl and keeps each server's hover state in step with the mouse. The constructor
 * subscribes to selection changes and applies the preselected filter once. Later selections go
 * through the same ApplyServerSort path. Each sort clears the view model's SortType and SortOrder,
 * then hands a new list to UpdateDisplayedServers.
 */
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings.Models;
using beltetro.ellaLin.ViewModels;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using SortOrder = System.Windows.Forms.SortOrder;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages;

public partial class SpeedtestPage : UserControl, INotifyPropertyChanged
{
    private FilterEnum _currentFilterType;

    public SpeedtestPage()
    {
        InitializeComponent();

        PingFilterControl.SelectionChanged += PingFilterControl_SelectionChanged;

        // _currentFilterType still holds its default enum value here, so the initial sort runs
        // only when the preselected filter differs from that default.
        if (PingFilterControl.SelectedItem is ObservableString<FilterEnum> item
            && _currentFilterType != item.AdditionalData)
        {
            var filter = item.AdditionalData;
            ApplyServerSort(filter);
        }
    }

    private async void Button_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Button)
        {
            if (((Button)sender).DataContext is ServersPingModel data)
            {
                // Only values other than 2 are changed: entering sets 1 and leaving sets 0.
                if (data.IsHovered != 2) //IF server selected - not drop hover
                    data.SetHover(1);
            }
        }
    }

    private void Button_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Button)
        {
            if (((Button)sender).DataContext is ServersPingModel data)
            {
                if (data.IsHovered != 2) //IF server selected - not drop hover
                    data.SetHover(0);
            }
        }
    }

    private void PingFilterControl_SelectionChanged(object sender, System.EventArgs e)
    {
        if (PingFilterControl.SelectedItem is ObservableString<FilterEnum> item)
        {
            var filter = item.AdditionalData;
            ApplyServerSort(filter);
        }
    }

    private void ApplyServerSort(FilterEnum filter)
    {
        _currentFilterType = filter;

        var vm = ViewModelLocator.SpeedtestViewModel;
     
        // Both sort fields are cleared before every filter, whichever branch runs.
        vm.SortType = SpeedtestSortType.None;
        vm.SortOrder = SortOrder.None;

        switch (filter)
        {
            case FilterEnum.Locations:
            {
                var sortOrder = SortOrder.Ascending;
                var source = vm.GetSortedServersByLocation(sortOrder);

                vm.UpdateDisplayedServers(source);
                break;
            }

            case FilterEnum.Smallest_Ping:
            {
                // Lowest MinMs comes first, and OrderBy is stable, so servers with equal values
                // keep their order in Servers.
                var tempSource = vm.Servers.OrderBy(s => s.MinMs).ToList();
                vm.UpdateDisplayedServers(tempSource);
                break;
            }

            case FilterEnum.Highest_Speed:
            {
                // Highest Mbps comes first. Filter values without a case leave the displayed list
                // as it was.
                var tempSource = vm.Servers.OrderByDescending(s => s.Mbps).ToList();
                vm.UpdateDisplayedServers(tempSource);
                break;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

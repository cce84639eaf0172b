/*
 * Card control for one tariff offer. Dependency properties carry its days, title, savings text,
 * prices, popularity flag and command, all set from outside or by binding. It also implements
 * INotifyPropertyChanged for one computed property, SaveVisibility, which is derived from Save and
 * announced by hand rather than through a dependency property.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Controls;

public partial class TariffItemControl : UserControl, INotifyPropertyChanged
{
    public TariffItemControl()
    {
        InitializeComponent();
        // SaveVisibility has no change tracking of its own, so it is announced once the control is
        // loaded, after Save has received its initial value from markup or bindings.
        Loaded += (_, _) => OnPropertyChanged(nameof(this.SaveVisibility));
    }

    public static readonly DependencyProperty DaysProperty = DependencyProperty.Register(nameof(Days), typeof(int), typeof(TariffItemControl));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(TariffItemControl));

    public static readonly DependencyProperty SaveProperty = DependencyProperty.Register(nameof(Save), typeof(string), typeof(TariffItemControl));

    public static readonly DependencyProperty TotalPriceProperty = DependencyProperty.Register(nameof(TotalPrice), typeof(string), typeof(TariffItemControl));

    public static readonly DependencyProperty PriceProperty = DependencyProperty.Register(nameof(Price), typeof(string), typeof(TariffItemControl));

    public static readonly DependencyProperty IsPopularProperty = DependencyProperty.Register(nameof(IsPopular), typeof(bool), typeof(TariffItemControl));

    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(TariffItemControl));

    public int Days
    {
        get => (int)GetValue(DaysProperty);
        set => SetValue(DaysProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Save
    {
        get => (string)GetValue(SaveProperty);
        set => SetValue(SaveProperty, value);
    }

    public string TotalPrice
    {
        get => (string)GetValue(TotalPriceProperty);
        set => SetValue(TotalPriceProperty, value);
    }

    public string Price
    {
        get => (string)GetValue(PriceProperty);
        set => SetValue(PriceProperty, value);
    }

    public bool IsPopular
    {
        get => (bool)GetValue(IsPopularProperty);
        set => SetValue(IsPopularProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>
    /// True whenever Save is non-null; an empty string still counts, so Save = "" gives true.
    /// </summary>
    public bool SaveVisibility => Save != null;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Being public, it can be called from outside to re-announce SaveVisibility after Save
    /// changes; with no subscribers it does nothing.
    /// </summary>
    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

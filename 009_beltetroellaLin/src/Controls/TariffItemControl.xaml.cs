/*
 * Exposes a set of display values as dependency properties, plus one computed flag,
 * SaveVisibility, published through INotifyPropertyChanged. None of the dependency properties has
 * a change callback. So SaveVisibility is announced only when the control loads or when outside
 * code calls OnPropertyChanged, and bindings to it refresh only then. Command is stored here for
 * bindings to use, and nothing in this class invokes it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Controls;

public partial class TariffItemControl : INotifyPropertyChanged
{
    /// <summary>
    /// Days is an int defaulting to 0, IsPopular defaults to false, and the string values default
    /// to null.
    /// </summary>
    public static readonly DependencyProperty DaysProperty = DependencyProperty.Register(nameof(Days),
        typeof(int),
        typeof(TariffItemControl));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title),
        typeof(string),
        typeof(TariffItemControl));

    public static readonly DependencyProperty SaveProperty = DependencyProperty.Register(nameof(Save),
        typeof(string),
        typeof(TariffItemControl));

    public static readonly DependencyProperty TotalPriceProperty = DependencyProperty.Register(nameof(TotalPrice),
        typeof(string),
        typeof(TariffItemControl));

    public static readonly DependencyProperty PriceProperty = DependencyProperty.Register(nameof(Price),
        typeof(string),
        typeof(TariffItemControl));

    public static readonly DependencyProperty IsPopularProperty = DependencyProperty.Register(nameof(IsPopular),
        typeof(bool),
        typeof(TariffItemControl));

    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(nameof(Command),
        typeof(ICommand),
        typeof(TariffItemControl));

    public TariffItemControl()
    {
        InitializeComponent();
        // Announced on Loaded so that bindings re-read SaveVisibility after values given to the
        // control during construction are in place.
        Loaded += (_, _) => OnPropertyChanged(nameof(SaveVisibility));
    }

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
    /// True for any non-null Save, including an empty string.
    /// </summary>
    public bool SaveVisibility => Save != null;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Public so other code can announce SaveVisibility after changing Save. A null or empty name
    /// signals that all properties changed, per the INotifyPropertyChanged convention.
    /// </summary>
    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

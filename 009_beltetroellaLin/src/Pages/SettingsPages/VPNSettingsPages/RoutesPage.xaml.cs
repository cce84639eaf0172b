using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для RoutesPage.xaml
/// </summary>
public partial class RoutesPage
{
    /// <summary>
    /// Code-behind with only the constructor; the behaviour lives in XAML.
    /// </summary>
    public RoutesPage()
    {
        InitializeComponent();
    }
}

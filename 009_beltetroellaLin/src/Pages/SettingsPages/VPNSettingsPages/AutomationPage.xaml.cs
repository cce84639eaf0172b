using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для AutomationPage.xaml
/// </summary>
public partial class AutomationPage
{
    /// <summary>
    /// Code-behind with only the constructor; the behaviour lives in XAML.
    /// </summary>
    public AutomationPage()
    {
        InitializeComponent();
    }
}

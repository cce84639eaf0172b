using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для AdditionalPage.xaml
/// </summary>
public partial class AdditionalPage
{
    /// <summary>
    /// Code-behind with only the constructor; the behaviour lives in XAML.
    /// </summary>
    public AdditionalPage()
    {
        InitializeComponent();
    }
}

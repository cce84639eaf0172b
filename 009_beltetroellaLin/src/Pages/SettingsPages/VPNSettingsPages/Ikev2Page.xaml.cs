using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для Ikev2Page.xaml
/// </summary>
public partial class Ikev2Page
{
    /// <summary>
    /// Code-behind with only the constructor; the behaviour lives in XAML.
    /// </summary>
    public Ikev2Page()
    {
        InitializeComponent();
    }
}

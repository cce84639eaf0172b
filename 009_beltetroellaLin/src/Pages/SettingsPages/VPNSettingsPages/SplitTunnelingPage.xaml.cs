using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для SplitTunnelingPage.xaml
/// </summary>
public partial class SplitTunnelingPage
{
    /// <summary>
    /// Code-behind with only the constructor; the behaviour lives in XAML.
    /// </summary>
    public SplitTunnelingPage()
    {
        InitializeComponent();
    }
}

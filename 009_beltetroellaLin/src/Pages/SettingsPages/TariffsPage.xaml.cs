using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages;

/// <summary>
/// Логика взаимодействия для TariffsPage.xaml
/// </summary>
public partial class TariffsPage
{
    /// <summary>
    /// Code-behind with only the constructor; the behaviour lives in XAML.
    /// </summary>
    public TariffsPage()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind that only loads the settings control's XAML layout.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages;

public partial class AppSettingsPage : UserControl
{
    public AppSettingsPage()
    {
        InitializeComponent();
    }
}

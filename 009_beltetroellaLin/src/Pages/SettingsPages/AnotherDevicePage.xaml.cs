/*
 * Code-behind for a settings subpage that only loads its XAML.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages;

public partial class AnotherDevicePage : UserControl
{
    public AnotherDevicePage()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind that only loads the server list page's XAML.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

public partial class ServersListPage : UserControl
{
    public ServersListPage()
    {
        InitializeComponent();
    }
}

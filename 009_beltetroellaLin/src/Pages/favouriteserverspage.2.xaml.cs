/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages
{
    public partial class FavouriteServersPage : UserControl
    {
        public FavouriteServersPage()
        {
            InitializeComponent();
        }
    }
}

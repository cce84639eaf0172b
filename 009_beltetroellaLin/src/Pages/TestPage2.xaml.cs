/*
 * User control whose constructor only loads its XAML-defined content, adding no behaviour of its
 * own.
 */
using System.Windows.Controls;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Pages
{
    public partial class TestPage2 : UserControl
    {
        public TestPage2()
        {
            InitializeComponent();
        }
    }
}

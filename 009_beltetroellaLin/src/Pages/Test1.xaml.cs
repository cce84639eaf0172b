/*
 * User control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages
{
    public partial class Test1 : UserControl
    {
        public Test1()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind that only loads this control's XAML layout.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;
public partial class Test1 : UserControl
{
    public Test1()
    {
        InitializeComponent();
    }
}

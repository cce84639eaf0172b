using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for TestPage2.xaml
/// </summary>
public partial class TestPage2 : UserControl
{
    /// <summary>
    /// Markup-only page; the constructor only loads the XAML.
    /// </summary>
    public TestPage2()
    {
        InitializeComponent();
    }
}

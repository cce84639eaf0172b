using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for SplashPage.xaml
/// </summary>
public partial class SplashPage : Page
{
    /// <summary>
    /// Markup-only page; the constructor only loads the XAML.
    /// </summary>
    public SplashPage()
    {
        InitializeComponent();
    }
}

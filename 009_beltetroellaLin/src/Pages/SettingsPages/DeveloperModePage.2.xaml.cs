using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages;

/// <summary>
/// Interaction logic for DeveloperModePage.xaml
/// </summary>
public partial class DeveloperModePage : UserControl
{
    /// <summary>
    /// Markup-only page; the constructor only loads the XAML.
    /// </summary>
    public DeveloperModePage()
    {
        InitializeComponent();
    }
}

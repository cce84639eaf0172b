using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages;

public partial class DeveloperModePage : UserControl
{
    /// <summary>
    /// Developer settings: maximum padding and domain, applied or reset through
    /// DeveloperViewModel.
    /// </summary>
    public DeveloperModePage()
    {
        InitializeComponent();
    }
}

using System.Windows.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages;

public partial class DeveloperModePage : UserControl
{
    /// <summary>
    /// Placeholder page; its markup holds only an empty Grid.
    /// </summary>
    public DeveloperModePage()
    {
        InitializeComponent();
    }
}

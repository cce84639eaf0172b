using System.Windows.Controls;

namespace beltetro.ellaLin.Modals;

/// <summary>
/// Interaction logic for AutomationServersContent.xaml.cs
/// </summary>

public partial class AutomationServersContent : UserControl
{
    /// <summary>
    /// Static content; all layout and text come from the XAML.
    /// </summary>
    public AutomationServersContent()
    {
        InitializeComponent();
    }
}

/*
 * Keeps one file filter button selected at a time: the first child of the filter panel starts
 * selected, and each click clears every sibling button before selecting the clicked one.
 */
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.WindowsOS.Logging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Image = System.Windows.Controls.Image;


namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for logsPage.xaml
/// </summary>
public partial class LogsPage : UserControl
{
	public LogsPage()
	{
		InitializeComponent();

		(FileFilterPanel.Children[0] as SettingsSidebarButton).IsSelected = true;
	}

	/// <summary>
	/// If the button has no Panel parent, no siblings are cleared and only the sender is selected.
	/// </summary>
	private void FileSelected(object sender, RoutedEventArgs e)
	{
		if (sender is SettingsSidebarButton sidebar)
		{
			if (sidebar.Parent is Panel parent)
			{
				foreach (var child in parent.Children)
				{
					if (child is SettingsSidebarButton otherButton)
						otherButton.IsSelected = false;
				}
			}
			(sender as SettingsSidebarButton).IsSelected = true;
		}
	}
}

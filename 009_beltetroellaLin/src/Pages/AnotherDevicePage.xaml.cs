using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for AnotherDevicePage.xaml
/// </summary>
public partial class AnotherDevicePage : UserControl
{
	/// <summary>
	/// Has no logic of its own beyond loading its XAML.
	/// </summary>
	public AnotherDevicePage()
	{
		InitializeComponent();
	}
}

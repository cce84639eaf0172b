/*
 * Code-behind for a user control that only loads its XAML content through InitializeComponent and
 * has no behaviour of its own.
 */
using beltetro.ellaLin;
using beltetro.ellaLin.Models.Models;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for NewUserPage.xaml
/// </summary>
public partial class NewUserPage : UserControl
{
    public NewUserPage()
    {
        InitializeComponent();
    }
}

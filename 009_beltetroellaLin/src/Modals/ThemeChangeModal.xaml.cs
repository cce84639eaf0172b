/*
 * Code-behind for the theme change modal; its constructor loads the XAML markup and attaches no
 * handlers or state.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Modals;

/// <summary>
/// Interaction logic for ThemeChangeModal.xaml.cs
/// </summary>
public partial class ThemeChangeModal : UserControl
{
    public ThemeChangeModal()
    {
        InitializeComponent();
    }
}

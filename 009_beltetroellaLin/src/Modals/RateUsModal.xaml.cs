/*
 * Code-behind for the rate-us modal; its constructor only loads the XAML markup and adds no
 * behavior of its own.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Modals;

/// <summary>
/// Interaction logic for RateUsModal.xaml.cs
/// </summary>
public partial class RateUsModal : UserControl
{
    public RateUsModal()
    {
        InitializeComponent();
    }
}

/*
 * A Page whose constructor only loads its XAML-defined content, with no code-behind logic.
 */
using System.Windows.Controls;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Pages;

public partial class SplashPage : Page
{
    public SplashPage()
    {
        InitializeComponent();
    }
}

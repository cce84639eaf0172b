/*
 * Code-behind for an authentication screen. The constructor takes the default navigation service
 * and the auth service, loads the XAML and hooks the input box so that any edit clears its error
 * flag. The back button returns to the previous page, and the skip button hands control to the
 * auth service to bypass sign-in.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Localization;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Settings;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

public partial class AuthPage : UserControl
{
    private readonly INavigationService _navigationService;
    private readonly IAuthService _authService = Core.Services.ServiceLocator.AuthService;
    public AuthPage()
    {
        _navigationService = Services.NavigationServiceFactory.Get();
        InitializeAsync();
    }

    private async void InitializeAsync()
    {
        InitializeComponent();
        
        // Clearing the error on each keystroke lets the input box drop its error display as soon
        // as the user starts correcting it.
        InputBox.TextChanged += TextChanged!;
    }

    private void TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // The flag is reset on every change, including one that leaves the box empty.
            InputBox.HasError = false;
        }
    }

    void BackBtn(object sender, RoutedEventArgs e) => _navigationService.GoBack();
    void SkipBtn(object sender, RoutedEventArgs e) => _authService.SkipAuth();
}

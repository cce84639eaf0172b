/*
 * Collects a PIN code, checks it through the auth service and moves to PostAuthSelectCodePage on
 * success. The service's ErrorCodeChanged event controls the error display: InvalidPinCode marks
 * the box and shows the text, and any other code clears both. While a check runs, the box is
 * disabled, a progress ring shows and _isCheckingPin drops further completions. The finally block
 * restores all three whether the check succeeds, fails or throws.
 */
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Models;
using beltetro.ellaLin.Models.Options;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for PinPage.xaml
/// </summary>
public partial class PinPage : UserControl
{
    private readonly IAuthService _authService = ServiceLocator.AuthService;
    private INavigationService _navigationService;
    /// <summary>
    /// True from the moment a completed code is accepted until its check finishes.
    /// </summary>
    private bool _isCheckingPin = false;

    public PinPage()
    {
        _navigationService = Services.NavigationServiceFactory.Get();
        _authService.ErrorCodeChanged += OnInvalidPinCode;
        InitializeComponent();
        PinCodeBox.HasErrorChanged += OnHasErrorChanged;
    }

    private void OnHasErrorChanged(object sender, EventArgs e)
    {
        ErrorText.Opacity = 1;
    }

    private void OnInvalidPinCode(object sender, AuthErrorCode e)
    {
        if (e == AuthErrorCode.InvalidPinCode)
        {
            PinCodeBox.HasError = true;
            ErrorText.Opacity = 1;
        }
        else
        {
            PinCodeBox.HasError = false;
            ErrorText.Opacity = 0;
        }
    }

    private void BackBtn(object sender, RoutedEventArgs e)
    {
        _navigationService.GoBack();
    }

    /// <summary>
    /// Clears the entry and every error and progress indicator before telling the auth service to
    /// skip authentication.
    /// </summary>
    private void CloseBtn(object sender, RoutedEventArgs e)
    {
        PinCodeBox.IsEnabled = true;
        PinCodeBox.Clear();
        PinCodeBox.HasError = false;
        ErrorText.Opacity = 0;
        ProgressRing.Opacity = 0;
        _authService.SkipAuth();
    }

    private void CustomPinCodeBox_CodeCompleted(object sender, string e)
    {
        if (_isCheckingPin)
            return;

        PinCodeBox.IsEnabled = false;
        ProgressRing.Opacity = 1;
        _isCheckingPin = true;

        // The task is discarded, so the handler returns at once while the check continues
        // asynchronously.
        _ = CheckPinCodeAsync(e);
    }

    private async Task CheckPinCodeAsync(string pin)
    {
        try
        {
            // Uses the email the auth service last recorded, read from the shared ServiceLocator
            // instance.
            var email = ServiceLocator.AuthService.LastEnteredEmail;
            var result = await _authService.CheckPinCodeAsync(pin, email, true);

            // A false result does nothing here; the error display depends on the service raising
            // ErrorCodeChanged.
            if (result)
            {
                _navigationService.NavigateTo<PostAuthSelectCodePage>();
                // The entry is cleared only on success; after a failure the digits stay until the
                // user edits them or CloseBtn clears them.
                PinCodeBox.Clear();
            }
        }
        finally
        {
            _isCheckingPin = false;
            PinCodeBox.IsEnabled = true;
            ProgressRing.Opacity = 0;
        }
    }
}

/*
 * Code-behind for the screen shown after a sign-in email is sent. It navigates through the
 * navigation service keyed as Main. The pin-code button's command opens PinPage. A modal overlay
 * is toggled by the email-not-found link. It is hidden when the modal asks to close or when the
 * user clicks outside the modal content. Back resets the auth state to Auth before leaving, and
 * close skips authentication.
 */
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages;

public partial class EmailSentPage : UserControl
{
    INavigationService _navigationService;

    public ICommand OnEnterPinCodeCommand { get; }
    
    private readonly IAuthService _authService = Core.Services.ServiceLocator.AuthService;

    public EmailSentPage()
    {
        _navigationService = Services.NavigationServiceFactory.Get(NavigationKeys.Main);

        InitializeComponent();

        PinCodeButton.Command = new RelayCommand(OnEnterPinCode);
        // The modal's own close request only collapses the overlay and does not navigate.
        EmailTroubleModal.CloseRequested += (s, e) => ModalOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnEnterPinCode()
    {
        _navigationService.NavigateTo<PinPage>();
    }

    private void OnEmailNotFoundClick(object sender, RoutedEventArgs e)
    {
        ModalOverlay.Visibility = ModalOverlay.Visibility == Visibility.Collapsed
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ModalOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ModalContent != null)
        {
            // The position is taken relative to ModalContent, so a click inside it has X in
            // 0..ActualWidth and Y in 0..ActualHeight. A click at (-5, 10) falls outside and
            // closes the overlay.
            var position = e.GetPosition(ModalContent);
            if (position.X < 0 || position.Y < 0 ||
                position.X > ModalContent.ActualWidth ||
                position.Y > ModalContent.ActualHeight)
            {
                ModalOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }

    void BackBtn(object sender, RoutedEventArgs e)
    {
        // The auth state is set first, so it is already Auth when the previous page is shown.
        Core.Services.ServiceLocator.AuthService.SetState(AuthState.Auth);
        _navigationService.GoBack();
    }

    void CloseBtn(object sender, RoutedEventArgs e) => _authService.SkipAuth();
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Modals;
using beltetro.ellaLin.Services;

namespace beltetro.ellaLin.Pages;
public partial class EmailSentPage : UserControl
{
    private readonly Models.Interfaces.IAuthService _authService = Core.Services.ServiceLocator.AuthService;
    private INavigationService _navigationService;

    public ICommand OnEnterPinCodeCommand { get; }

    public EmailSentPage()
    {
        _navigationService = NavigationServiceFactory.Get();
        InitializeComponent();

        PinCodeButton.Command = new RelayCommand(OnEnterPinCode);

        EmailTroubleModal.CloseRequested += (_, _) =>
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
        };

        // Raise screen reader notification when page is loaded
        Loaded += OnPageLoaded;
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            var body = GetResource("EmailLinkString");
            var action = GetResource("PinInsteadLinkString");
            var notification = string.IsNullOrEmpty(action) ? body : $"{body}. {action}";
            RaiseNotification(notification, "emailSent");
        }));
    }

    private static string GetResource(string key)
    {
        return Application.Current.TryFindResource(key)?.ToString() ?? string.Empty;
    }

    private void RaiseNotification(string message, string activityId)
    {
        if (string.IsNullOrEmpty(message))
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => RaiseNotification(message, activityId)));
            return;
        }

        var peer = UIElementAutomationPeer.FromElement(this)
            ?? UIElementAutomationPeer.CreatePeerForElement(this);
        if (peer == null)
            return;

        peer.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantMostRecent,
            message,
            activityId);
    }

    private void OnEnterPinCode()
    {
        _navigationService.NavigateTo<PinPage>(null, true, PagesEnum.EmailSentPage);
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
            var position = e.GetPosition(ModalContent);
            if (position.X < 0 || position.Y < 0 || position.X > ModalContent.ActualWidth ||
                position.Y > ModalContent.ActualHeight)
            {
                ModalOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }


    private void BackBtn(object sender, RoutedEventArgs e)
    {
        Core.Services.ServiceLocator.AuthService.SetState(AuthState.Login);
        _navigationService.GoBack();
    }

    private void CloseBtn(object sender, RoutedEventArgs e)
    {
        _authService.SkipAuth();
    }
}

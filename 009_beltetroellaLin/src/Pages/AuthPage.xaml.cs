using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Services;

namespace beltetro.ellaLin.Pages;
public partial class AuthPage : UserControl
{
    private readonly IAuthService _authService = Core.Services.ServiceLocator.AuthService;
    private readonly INavigationService _navigationService;

    public AuthPage()
    {
        _navigationService = NavigationServiceFactory.Get();
        InitializeAsync();
    }

    private async void InitializeAsync()
    {
        InitializeComponent();
        InputBox.TextChanged += TextChanged;
        ViewModels.ViewModelLocator.AuthViewModel.PropertyChanged += OnAuthViewModelPropertyChanged;
    }

    private void OnAuthViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ViewModels.AuthViewModel.StatusMessage))
            return;

        var vm = ViewModels.ViewModelLocator.AuthViewModel;
        if (vm.Status is not (StatusType.Incorrect or StatusType.Correct))
            return;

        var message = vm.StatusMessage;
        if (string.IsNullOrEmpty(message))
            return;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            RaiseNotification(message, "authStatus");
            if (vm.Status == StatusType.Incorrect)
            {
                InputBox.Focus();
                Keyboard.Focus(InputBox);
            }
        }));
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

    private void TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox)
        {
            InputBox.HasError = false;
        }
    }

    private void BackBtn(object sender, RoutedEventArgs e)
    {
        _navigationService.GoBack();
    }


    private void SkipBtn(object sender, RoutedEventArgs e)
    {
        _authService.SkipAuth();
    }
}

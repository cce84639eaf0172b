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
public class EmailSentPage : UserControl, System.Windows.Markup.IComponentConnector
{
    private readonly Models.Interfaces.IAuthService _authService = Core.Services.ServiceLocator.AuthService;
    private INavigationService _navigationService;

    public ICommand OnEnterPinCodeCommand { get; }

    internal EmailSentPage root;

    internal Controls.ButtonWithAnimations PinCodeButton;

    internal Border ModalOverlay;

    internal Grid ModalContent;

    internal beltetro.ellaLin.Modals.EmailTroubleModal EmailTroubleModal;

    private bool _contentLoaded;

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
    
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
    public void InitializeComponent() {
        if (_contentLoaded) {
            return;
        }
        _contentLoaded = true;
        System.Uri resourceLocater = new System.Uri("/beltetro.name VPN 3.0;component/pages/emailsentpage.xaml", System.UriKind.Relative);
        
        #line 1 "..\..\..\Pages\EmailSentPage.xaml"
        System.Windows.Application.LoadComponent(this, resourceLocater);
        
        #line default
        #line hidden
    }
    
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1043:UseIntegralOrStringArgumentForIndexers")]
    internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
        return System.Delegate.CreateDelegate(delegateType, this, handler);
    }
    
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId)
        {
        case 1:
        this.root = ((EmailSentPage)(target));
        return;
        case 2:
        
        #line 74 "..\..\..\Pages\EmailSentPage.xaml"
        ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BackBtn);
        
        #line default
        #line hidden
        return;
        case 3:
        this.PinCodeButton = ((beltetro.ellaLin.Controls.ButtonWithAnimations)(target));
        return;
        case 4:
        
        #line 104 "..\..\..\Pages\EmailSentPage.xaml"
        ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnEmailNotFoundClick);
        
        #line default
        #line hidden
        return;
        case 5:
        
        #line 119 "..\..\..\Pages\EmailSentPage.xaml"
        ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseBtn);
        
        #line default
        #line hidden
        return;
        case 6:
        this.ModalOverlay = ((System.Windows.Controls.Border)(target));
        
        #line 130 "..\..\..\Pages\EmailSentPage.xaml"
        this.ModalOverlay.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.ModalOverlay_MouseDown);
        
        #line default
        #line hidden
        return;
        case 7:
        this.ModalContent = ((System.Windows.Controls.Grid)(target));
        return;
        case 8:
        this.EmailTroubleModal = ((beltetro.ellaLin.Modals.EmailTroubleModal)(target));
        return;
        }
        this._contentLoaded = true;
    }
}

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
public class AuthPage : UserControl, System.Windows.Markup.IComponentConnector
{
    private readonly IAuthService _authService = Core.Services.ServiceLocator.AuthService;
    private readonly INavigationService _navigationService;

    internal AuthPage root;

    internal Controls.WaterMarkTextBox InputBox;

    private bool _contentLoaded;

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
    
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
    public void InitializeComponent() {
        if (_contentLoaded) {
            return;
        }
        _contentLoaded = true;
        System.Uri resourceLocater = new System.Uri("/beltetro.name VPN 3.0;component/pages/authpage.xaml", System.UriKind.Relative);
        
        #line 1 "..\..\..\Pages\AuthPage.xaml"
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
        this.root = ((AuthPage)(target));
        return;
        case 2:
        
        #line 124 "..\..\..\Pages\AuthPage.xaml"
        ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BackBtn);
        
        #line default
        #line hidden
        return;
        case 3:
        
        #line 127 "..\..\..\Pages\AuthPage.xaml"
        ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SkipBtn);
        
        #line default
        #line hidden
        return;
        case 4:
        this.InputBox = ((beltetro.ellaLin.Controls.WaterMarkTextBox)(target));
        return;
        }
        this._contentLoaded = true;
    }
}

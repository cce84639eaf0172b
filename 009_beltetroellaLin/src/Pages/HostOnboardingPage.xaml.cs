using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Pages;

public class HostOnboardingPage : Page, System.Windows.Markup.IComponentConnector
{
    internal ContentControl OnboardingContentControl;

    private bool _contentLoaded;

    public HostOnboardingPage()
    {
        InitializeComponent();

        var navigationService = NavigationServiceFactory.Get();
        if (navigationService != null)
        {
            navigationService.SetContentControl(OnboardingContentControl);
            var isOnboardingShown = SettingsProvider.Instance.GetSetting("IsOnBoardingShown", false);
            if (isOnboardingShown)
            {
                navigationService.NavigateTo<SignPage>();
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("IsOnBoardingShown", true));
                navigationService.NavigateTo<ScenariosPage>();
            }
        }
    }

    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
    public void InitializeComponent() {
        if (_contentLoaded) {
            return;
        }
        _contentLoaded = true;
        System.Uri resourceLocater = new System.Uri("/beltetro.name VPN 3.0;component/pages/hostonboardingpage.xaml", System.UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        if (connectionId == 1)
        {
            this.OnboardingContentControl = ((System.Windows.Controls.ContentControl)(target));
            return;
        }
        this._contentLoaded = true;
    }
}

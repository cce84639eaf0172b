/*
 * Asks for a password. ShowAsync passes in the current password and OnApplyTemplate fills the
 * password box with it. Each edit is copied back, so ShowAsync returns the latest text as the
 * result's Parameter. A settings link dismisses the dialog and sends navigation messages toward
 * the related settings pages.
 */
#nullable enable

using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.ViewModels.SettingsPage;
using beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;

namespace beltetro.ellaLin.Dialogs;

public class L2TpPptpPasswordDialog : BaseDialogControl<string>, IL2TpPptpPasswordDialog
{
    private const string PasswordBoxName = "PasswordBox";
    private const string SettingsLinkName = "SettingsLink";
    private PasswordBox? _passwordBox;
    private Hyperlink? _settingsLink;
    private readonly TaskCompletionSource<bool> _applyTemplateTaskCompletionSource = new();
    private string _password = string.Empty;

    /// <summary>
    /// Parameter is overwritten on every outcome, so even a Cancel result carries the current
    /// password text; with no edits it is the string passed in.
    /// </summary>
    public override async Task<DialogResult> ShowAsync(string parameter)
    {
        _password = parameter;
        var result = await base.ShowAsync(parameter);
        result.Parameter = _password;
        return result;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _passwordBox = GetTemplateChild(PasswordBoxName) as PasswordBox;
        _settingsLink = GetTemplateChild(SettingsLinkName) as Hyperlink;

        if (_passwordBox is not null)
        {
            _passwordBox.PasswordChanged += OnPasswordBoxPasswordChanged;
            // An empty initial password leaves the box untouched.
            if (!string.IsNullOrEmpty(_password))
                _passwordBox.Password = _password;
        }
        
        if (_settingsLink is not null)
            _settingsLink.Click += OnSettingsLinkClick;

        _applyTemplateTaskCompletionSource.TrySetResult(true);
    }

    /// <summary>
    /// The dialog is dismissed with Cancel before the messages are sent. WeakReferenceMessenger
    /// delivers each Send to its recipients before returning, so the three navigation requests are
    /// handled in the order shown.
    /// </summary>
    private void OnSettingsLinkClick(object sender, RoutedEventArgs routedEventArgs)
    {
        Dismiss();
        
        WeakReferenceMessenger.Default.Send(
            new NavigateToMessage(PagesEnum.TunnelProtocolSettings, NavigationKeys.TunnelProtocolKey, animation: false)
        );
        WeakReferenceMessenger.Default.Send(
            new NavigateToMessage(PagesEnum.AutomationSpecific, NavigationKeys.AutomationSpecificKey, animation: false)
        );
        WeakReferenceMessenger.Default.Send(
            new NavigateToMessage(PagesEnum.Automation, NavigationKeys.AutomationKey, animation: false)
        );
    }

    /// <summary>
    /// Keeps _password in step with the box, because ShowAsync reads the field, not the control,
    /// after the dialog closes.
    /// </summary>
    private void OnPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
            _password = passwordBox.Password;
    }
}

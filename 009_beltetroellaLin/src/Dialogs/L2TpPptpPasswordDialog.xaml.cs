/*
 * This password prompt's ShowAsync takes the current password. The PasswordBox part is pre-filled
 * with it and writes every edit back, and the result carries the final text in Parameter. Focus
 * starts in the password box, and the full-text announcement on entry is turned off. The settings
 * link cancels the dialog and sends three navigation messages that walk down to the VPN protocol
 * settings.
 */
using System;
using System.Windows.Controls;
using System.Windows.Documents;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading.Tasks;
using System.Windows;

namespace beltetro.ellaLin.Dialogs;

public class L2TpPptpPasswordDialog : BaseDialogControl<string>, IL2TpPptpPasswordDialog
{
    private const string PasswordBoxName = "PasswordBox";

    private const string SettingsLinkName = "SettingsLink";

    private readonly TaskCompletionSource<bool> _applyTemplateTaskCompletionSource = new();

    private PasswordBox? _passwordBox;
    private Hyperlink? _settingsLink;

    private string _password = string.Empty;

    protected override bool AnnouncesFullContent => false;

    protected override UIElement? GetInitialFocusOverride() => _passwordBox;

    public override async System.Threading.Tasks.Task<DialogResult> ShowAsync(string parameter)
    {
        // The password is stored before the base ShowAsync runs, so a template applied when the
        // control joins the panel can pre-fill the box from it.
        _password = parameter;
        var result = await base.ShowAsync(parameter);
        // Parameter is set for both OK and Cancelled, so callers must check OperationResult before
        // they use it.
        result.Parameter = _password;
        return result;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _passwordBox = GetTemplateChild(PasswordBoxName) as PasswordBox;
        _settingsLink = GetTemplateChild(SettingsLinkName) as Hyperlink;

        if (_passwordBox != null)
        {
            _passwordBox.PasswordChanged += OnPasswordBoxPasswordChanged;

            // An empty password leaves the box as it is.
            if (!string.IsNullOrEmpty(_password))
            {
                _passwordBox.Password = _password;
            }
        }

        if (_settingsLink != null)
        {
            _settingsLink.Click += OnSettingsLinkClick;
        }

        _applyTemplateTaskCompletionSource.TrySetResult(true);
    }

    private void OnSettingsLinkClick(object sender, RoutedEventArgs routedEventArgs)
    {
        // Dismiss first completes the result as Cancelled; the messages then go out in order
        // Settings, Security, Advanced, each naming the section to open next.
        Dismiss();
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.Settings, NavigationKeys.Security, false));
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.SettingsSecurity, NavigationKeys.AdvancedSettings, false));
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.SettingsSecurityAdvanced, NavigationKeys.VpnProtocol, false));
    }

    private void OnPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            // Every edit overwrites the stored value, which ShowAsync later returns as Parameter.
            _password = passwordBox.Password;
        }
    }
}

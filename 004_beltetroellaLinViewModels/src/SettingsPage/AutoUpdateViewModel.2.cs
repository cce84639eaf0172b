/*
 * Backs the auto-update settings page: it exposes the auto-update toggle, the current and offered
 * version text, and commands to check for and install an update. Settings are read from
 * SettingsProvider and changed only by sending ChangeSettingsMessage through the weak messenger.
 * SettingsChangedMessage and NavigatedMessage trigger refreshes and the pending update prompt.
 * Initialize must run before the commands are used, because it both subscribes to those messages
 * and creates the commands. UpdateInfo is the shared step that turns the stored
 * NewAvailableVersion into UpdateAvailable and UpdateText, and both the check command and setting
 * changes use it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace beltetro.ellaLin.ViewModels.SettingsPage;

public class AutoUpdateViewModel : ObservableObject
{
    private bool _updateAvailable;

    public void Initialize()
    {
        // Weak registration means the messenger does not itself keep this instance alive, and the
        // handlers run for as long as the instance exists.
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);

        // Until Initialize runs, both command properties are null, so a binding made earlier has
        // no command to execute.
        CheckUpdateCommand = new AsyncRelayCommand(CheckUpdateExecute);
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateExecuteAsync);
    }

    public ICommand CheckUpdateCommand { get; private set; }
    public ICommand InstallUpdateCommand { get; private set; }

    public bool AutoUpdatingEnabled
    {
        // A missing setting reads as false, so auto-update is off by default.
        get => SettingsProvider.Instance.GetSetting("AutoUpdate", false);
        set
        {
            // The setter does not store the value itself; it sends a change request, then raises
            // PropertyChanged so bindings re-read the getter from SettingsProvider.
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoUpdate", value));
            OnPropertyChanged(nameof(AutoUpdatingEnabled));
        }
    }

    public string UpdateText
    {
        get => _updateText;
        set => SetProperty(ref _updateText, value);
    }

    public string CurrentVersion => Constants.AppVersion.ToString();

    public bool UpdateAvailable
    {
        get => _updateAvailable;
        set => SetProperty(ref _updateAvailable, value);
    }



    /// <summary>
    /// The banner flag is requested before the check, and the "latest version" dialog appears only
    /// when UpdateInfo finds nothing newer; when it does, the changed UpdateText and
    /// UpdateAvailable are the only feedback.
    /// </summary>
    private async Task CheckUpdateExecute()
    {
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", true));

        if (!UpdateInfo())
            await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams()
            {
                Title = Application.Current.TryFindResource("CheckPassedString") as string ?? "Check passed",
                Description = Application.Current.TryFindResource("LatestVersionString") as string ?? "You are using the latest version",
                PrimaryButtonText = Application.Current.TryFindResource("OkString") as string ?? "Ok"
            });
    }

    /// <summary>
    /// Returns true only when NewVersionVisible is set, NewAvailableVersion is non-blank, and
    /// CompareVersions puts the running version below it (a negative result). It only ever sets
    /// UpdateAvailable to true and never clears it, so a later check that finds nothing leaves an
    /// earlier true in place.
    /// </summary>
    private bool UpdateInfo()
    {
        var newVersionVisible = SettingsProvider.Instance.GetSetting("NewVersionVisible", false);

        if (!newVersionVisible)
            return false;

        var result = false;
        var newVersion = SettingsProvider.Instance.GetSetting("NewAvailableVersion", string.Empty);

        if (!string.IsNullOrWhiteSpace(newVersion) &&
            ServiceLocator.TextService.CompareVersions(Constants.AppVersion.ToString(), newVersion) < 0)
        {
            UpdateAvailable = true;

            // For example, with a stored "1.3.0" that compares above the running version and no
            // resource found, the fallback gives "Version 1.3.0 is available for installation".
            UpdateText = string.Format((Application.Current.TryFindResource("AutoUpdateNewVersionText") as string ?? 
                "Version {0} is available for installation"), newVersion);

            result = true;
        }

        return result;
    }



    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        // The pending update dialog is shown only on the auto-update page, so navigation to
        // other pages leaves the flag set for later.
        if (message.Page != PagesEnum.AutoUpdate)
            return;

        // A missing flag counts as false, so no prompt is shown unless something has set it.
        var needDisplayUpdateDialog = SettingsProvider.Instance.GetSetting("NeedDisplayUpdateDialog", false);

        if (!needDisplayUpdateDialog)
            return;

        // The dialog work is handed to the synchronization context provider, and the flag reset
        // below runs once Run returns, whatever the answer. The prompt therefore does not come
        // back on the next visit unless the flag is set again.
        ProviderLocator.SynchronizationContextProvider.Run(async () =>
        {
            var result = await DialogLocator.UpdateAvailableDialog.ShowAsync(false);

            // Declining the dialog still sets UpdateAvailable, so the page can offer the install
            // command later.
            if (result.OperationResult == OperationResult.Yes)
            {
                if (await ProviderLocator.UpdateProvider.AutoUpdateAsync())
                {
                    // After a successful install, the stored version data is emptied, so
                    // UpdateInfo returns false from then on until a new version is recorded.
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", false));
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewAvailableVersion", string.Empty));
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));
                }
                else
                {
                    await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams()
                    {
                        Title = Application.Current.TryFindResource("AttentionString") as string ?? "Attention",
                        Description = Application.Current.TryFindResource("InstallerDownloadFailedString") as string ?? "Failed to download the installer. There may be a network issue. Please try again in 5 minutes",
                        PrimaryButtonText = Application.Current.TryFindResource("OkString") as string ?? "Ok"
                    });
                }
            }
            else
            {
                UpdateAvailable = true;
            }
        });
        
        SettingsProvider.Instance.SetSetting("NeedDisplayUpdateDialog", false);
    }

    /// <summary>
    /// This is the same install-and-clear sequence as the dialog's Yes branch, without the prompt;
    /// a failed download shows the attention dialog instead.
    /// </summary>
    private async Task InstallUpdateExecuteAsync()
    {
        if (await ProviderLocator.UpdateProvider.AutoUpdateAsync())
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", false));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewAvailableVersion", string.Empty));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));
        }
        else
        {
            await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams()
            {
                Title = Application.Current.TryFindResource("AttentionString") as string ?? "Attention",
                Description = Application.Current.TryFindResource("InstallerDownloadFailedString") as string ?? "Failed to download the installer. There may be a network issue. Please try again in 5 minutes",
                PrimaryButtonText = Application.Current.TryFindResource("OkString") as string ?? "Ok"
            });
        }
    }

    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        // The key match is ordinal and case-sensitive, and every other setting key is ignored.
        if (message.Key.Equals("NewAvailableVersion", StringComparison.Ordinal))
        {
            // A non-string value or a version not newer than the running one is ignored.
            // UpdateInfo then re-reads the version from SettingsProvider rather than from the
            // message, also requires NewVersionVisible, and its result is discarded here.
            if (message.Value is string newVersion &&
                ServiceLocator.TextService.CompareVersions(Constants.AppVersion.ToString(), newVersion) < 0)
            {
                UpdateInfo();
            }
        }
    }



    private string _updateText = string.Empty;
}

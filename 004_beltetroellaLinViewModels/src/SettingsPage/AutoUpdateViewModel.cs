/*
 * Backs the auto-update settings page: it shows the stored update state, lets the user check for
 * and install an update, and can offer an update dialog when the page is opened. Reads come from
 * SettingsProvider, while writes go out as ChangeSettingsMessage over the weak-reference
 * messenger. Incoming SettingsChangedMessage values are turned into UpdateText and UpdateAvailable
 * by UpdateInfo. Initialize must run before the commands exist or any message reaches this
 * instance.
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
    private string _updateText = string.Empty;

    /// <summary>
    /// Set to true by UpdateInfo or when the update dialog is declined; nothing in this class sets
    /// it back to false.
    /// </summary>
    private bool _updateAvailable;

    /// <summary>
    /// Until this runs, both commands are null and no messages are handled. WeakReferenceMessenger
    /// throws if one recipient registers twice for the same message type, so call it once per
    /// instance.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AutoUpdateViewModel, NavigatedMessage>(this, OnNavigated);
        WeakReferenceMessenger.Default.Register<AutoUpdateViewModel, SettingsChangedMessage>(this, OnSettingsChanged);

        CheckUpdateCommand = new AsyncRelayCommand(CheckUpdateExecute);
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateExecuteAsync);
    }

    public ICommand CheckUpdateCommand { get; private set; }

    public ICommand InstallUpdateCommand { get; private set; }

    /// <summary>
    /// The getter re-reads the store on every call. The setter does not write the store itself: it
    /// sends a ChangeSettingsMessage, then raises PropertyChanged so bindings read the store again,
    /// even when the value is unchanged.
    /// </summary>
    public bool AutoUpdatingEnabled
    {
        get => SettingsProvider.Instance.GetSetting<bool>("AutoUpdate", false);
        set
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoUpdate", value));

            OnPropertyChanged(nameof(AutoUpdatingEnabled));
        }
    }

    public string UpdateText
    {
        get => _updateText;

        set => SetProperty(ref _updateText, value);
    }

    public string CurrentVersion
    {
        get => Constants.AppVersion.ToString();
    }

    public bool UpdateAvailable
    {
        get => _updateAvailable;

        set => SetProperty(ref _updateAvailable, value);
    }

    /// <summary>
    /// Asks for NewVersionVisible to be turned on, then calls UpdateInfo. When UpdateInfo reports
    /// nothing newer, a 'latest version' dialog is shown, with the English strings used when a
    /// resource key is missing.
    /// </summary>
    private async Task CheckUpdateExecute()
    {
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", true));

        var result = UpdateInfo();

        if (!result)
        {
            var message = DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = Application.Current.TryFindResource("CheckPassedString")?.ToString() ?? "Check passed",
                Description = Application.Current.TryFindResource("LatestVersionString")?.ToString() ?? "You are using the latest version",
                PrimaryButtonText = Application.Current.TryFindResource("OkString")?.ToString() ?? "Ok"
            });
            await message;
        }
    }

    /// <summary>
    /// Returns true and fills UpdateText and UpdateAvailable only when NewVersionVisible is set and
    /// NewAvailableVersion is non-blank and newer. For example, with NewVersionVisible false it
    /// returns false at once, without reading the version; a blank stored version also gives false.
    /// </summary>
    private bool UpdateInfo()
    {
        var visibility = SettingsProvider.Instance.GetSetting<bool>("NewVersionVisible", false);

        if (!visibility)
        {
            return false;
        }

        var result = false;

        var availableVersion = SettingsProvider.Instance.GetSetting<string>("NewAvailableVersion", string.Empty);

        // A negative CompareVersions(current, available) result is read as the stored version
        // being newer; an equal or older version leaves both properties untouched.
        if (!string.IsNullOrWhiteSpace(availableVersion) &&
            ServiceLocator.TextService.CompareVersions(Constants.AppVersion.ToString(), availableVersion) < 0)
        {
            UpdateAvailable = true;

            // {0} in the format string receives the available version.
            UpdateText = string.Format(Application.Current.TryFindResource("AutoUpdateNewVersionText")?.ToString() ?? "Version {0} is available for installation", availableVersion);

            result = true;
        }

        return result;
    }

    /// <summary>
    /// Acts only on navigation to the AutoUpdate page while NeedDisplayUpdateDialog is set. The
    /// dialog work is handed to the synchronization context provider, and the flag is cleared right
    /// after that hand-off, whatever the user answers, so later visits skip the prompt until the
    /// flag is set again.
    /// </summary>
    private void OnNavigated(AutoUpdateViewModel recipient, NavigatedMessage message)
    {
        if (message.Page != PagesEnum.AutoUpdate)
        {
            return;
        }

        var needDisplay = SettingsProvider.Instance.GetSetting<bool>("NeedDisplayUpdateDialog", false);

        if (!needDisplay)
        {
            return;
        }

        ProviderLocator.SynchronizationContextProvider.Run(async () =>
        {
            var result = await DialogLocator.UpdateAvailableDialog.ShowAsync(false);

            // Yes installs at once; any other answer only sets UpdateAvailable.
            if (result.OperationResult is OperationResult.Yes)
            {
                var success = await ProviderLocator.UpdateProvider.AutoUpdateAsync();

                // After a successful install the stored update details are cleared through
                // settings messages.
                if (success)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", false));

                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewAvailableVersion", string.Empty));

                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));

                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));
                }
                else
                {
                    var message = DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
                    {
                        Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                        Description = Application.Current.TryFindResource("InstallerDownloadFailedString")?.ToString() ??
                                      "Failed to download the installer. There may be a network issue. Please try again in 5 minutes",
                        PrimaryButtonText = Application.Current.TryFindResource("OkString")?.ToString() ?? "Ok"
                    });
                    await message;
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
    /// Runs the same install-and-clear sequence as the Yes branch of OnNavigated; a false result
    /// from AutoUpdateAsync shows the download-failed dialog instead.
    /// </summary>
    private async Task InstallUpdateExecuteAsync()
    {
        var success = await ProviderLocator.UpdateProvider.AutoUpdateAsync();

        if (success)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", false));

            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewAvailableVersion", string.Empty));

            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));

            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", string.Empty));
        }
        else
        {
            var message = DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                Description = Application.Current.TryFindResource("InstallerDownloadFailedString")?.ToString() ??
                              "Failed to download the installer. There may be a network issue. Please try again in 5 minutes",
                PrimaryButtonText = Application.Current.TryFindResource("OkString")?.ToString() ?? "Ok"
            });
            await message;
        }
    }

    /// <summary>
    /// Reacts only to NewAvailableVersion changes whose value is a string newer than the running
    /// version. UpdateInfo also requires NewVersionVisible, so a newer version that arrives while
    /// that flag is off changes nothing here.
    /// </summary>
    private void OnSettingsChanged(AutoUpdateViewModel recipient, SettingsChangedMessage message)
    {
        if (message.Key.Equals("NewAvailableVersion", StringComparison.Ordinal))
        {
            if (message.Value is string newVersion &&
                ServiceLocator.TextService.CompareVersions(Constants.AppVersion.ToString(), newVersion) < 0)
            {
                UpdateInfo();
            }
        }
    }
}

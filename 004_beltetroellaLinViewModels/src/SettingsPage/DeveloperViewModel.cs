/*
 * Backs a developer settings panel where a press-and-hold gesture unlocks developer mode, and
 * where a padding number and a server domain are edited, checked and broadcast. Pressing starts a
 * single reused timer and releasing stops it, so only a hold that lasts the full UnlockThreshold
 * seconds reaches OnTimerTick, which clears the lock and announces it. Each edit to the padding
 * text or the domain is sent at once as a ChangeSettingsMessage. ApplySettings sends both values
 * together and is enabled only when one of them is valid, with -1 in _paddingValue meaning no
 * padding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System;
using System.Windows;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace beltetro.ellaLin.ViewModels.SettingsPage;

public partial class DeveloperViewModel : ObservableObject
{
    private const string DeveloperModeMaxPadding = nameof(DeveloperModeMaxPadding);
    private const string DeveloperModeDomain = nameof(DeveloperModeDomain);


    private readonly Regex _domainRegex = new(@"^https?:\/\/[A-Za-z0-9\-\.]+\.[A-Za-z]{2,6}$", RegexOptions.Compiled);
    private const int UnlockThreshold = 10;

    [ObservableProperty]
    private bool _developerModeLock;

    [ObservableProperty]
    private string? _paddingValueString;

    private short _paddingValue = -1;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplySettingsCommand))]
    private string _domain = string.Empty;

    private DispatcherTimer? _timer;
    private bool _working;

    public DeveloperViewModel()
    {
        DeveloperModeLock = SettingsProvider.Instance.GetSetting(nameof(DeveloperModeLock), false);
    }

    [RelayCommand]
    private void PressUnlockDeveloperMode()
    {
        if (_working)
        {
            return;
        }

        // The press is ignored once the stored lock setting is already false, so no countdown runs
        // after the mode is unlocked.
        if (!SettingsProvider.Instance.GetSetting(nameof(DeveloperModeLock), false))
        {
            return; // allready unlock
        }

        // Set before the timer starts so that repeated press events during one hold don't restart
        // the countdown.
        _working = true;

        if (_timer is null)
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(UnlockThreshold)
            };

            _timer.Tick += OnTimerTick;
        }

        _timer.Start();
    }

    [RelayCommand]
    private void ReleaseUnlockDeveloperMode()
    {
        if (_working is false)
        {
            return;
        }

        _working = false;
        _timer?.Stop();
    }

    [RelayCommand]
    private void ResetAllSettings()
    {
        // Clearing the text runs OnPaddingValueStringChanged, whose failed parse sets
        // _paddingValue to -1. The explicit reset below keeps it at -1 even when the text was
        // already empty and no change fired.
        PaddingValueString = string.Empty;
        Domain = string.Empty;
        _paddingValue = -1;

        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(DeveloperModeMaxPadding, _paddingValue));
    }

    [RelayCommand(CanExecute = nameof(CanApplySettings))]
    private void ApplySettings()
    {
        WeakReferenceMessenger.Default.Send(new DeveloperModeSettingsChangedMessage(_paddingValue, Domain));
        WeakReferenceMessenger.Default.Send(new ShowNotificationMessage((Application.Current.TryFindResource("SettingsAppliedString") 
            ?? "Settings applied").ToString() ?? "Settings applied", NotificationType.Info));
    }

    private bool CanApplySettings()
    {
        if (_paddingValue >= 0) return true;
        
        if (!string.IsNullOrWhiteSpace(Domain) && _domainRegex.IsMatch(Domain))
        {
            return true;
        }

        return false;
    }

    private void OnTimerTick(object? sender, EventArgs? e)
    {
        _timer?.Stop();
        DeveloperModeLock = false;
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(DeveloperModeLock), false));
    }

    partial void OnPaddingValueStringChanged(string? value)
    {
        if (value != null && short.TryParse(value, out var paddingValue))
        {
            _paddingValue = paddingValue;
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(DeveloperModeMaxPadding), _paddingValue));
        }
        else
        {
            _paddingValue = -1;
        }

        ApplySettingsCommand.NotifyCanExecuteChanged();
    }

    partial void OnDomainChanged(string value)
    {
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(DeveloperModeDomain, value));
    }
}

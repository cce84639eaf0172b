/*
 * View model for the dialog that checks the current public IP. CheckIpAddressExecuteAsync starts a
 * background refresh and opens the dialog; the refresh result sets IpAddress, the verified time
 * and State on the synchronization context, and closing the dialog resets State to None.
 * Initialize subscribes to IP lookup retry messages, which fill AttemptMessage.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.ViewModels;

public class CheckIpAddressViewModel : ObservableObject
{
    private DateTimeOffset _lastVerifiedDateTimeOffset;
    private CheckIpState state;
    private string ipAddress = string.Empty;
    private string lastVerifiedDateTimeString = string.Empty;
    private string attemptMessage = string.Empty;

    public IRelayCommand CheckIpCommand { get; }

    public CheckIpState State { get => state; set => SetProperty(ref state, value); }
    public string IpAddress { get => ipAddress; private set => SetProperty(ref ipAddress, value); }
    public string LastVerifiedDateTimeString { get => lastVerifiedDateTimeString; private set => SetProperty(ref lastVerifiedDateTimeString, value); }
    public string AttemptMessage { get => attemptMessage; set => SetProperty(ref attemptMessage, value); }

    public CheckIpAddressViewModel()
    {
        CheckIpCommand = new AsyncRelayCommand(CheckIpAddressExecuteAsync);
    }

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<RequestRetryAttemptMessage>(this, OnRequestRetryAttempt);
    }

    private async Task CheckIpAddressExecuteAsync()
    {
        ViewModelLocator.ServersViewModel.IsPopupOpen = false;

        _ = Task.Run(async () =>
        {
            // Only the returned state is used; the address is read back from IpService.IpInfo.
            var (_, state) = await ServiceLocator.IpService.RefreshInfoAsync(false);
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                if (state is IpReceivedState.Received)
                {
                    IpAddress = ServiceLocator.IpService.IpInfo?.Ip ?? string.Empty;
                    _lastVerifiedDateTimeOffset = DateTimeOffset.Now;
                    // The stamp is taken just before this check, so it shows only the time unless
                    // the date changes between the two DateTimeOffset.Now reads, in which case the
                    // date is added.
                    LastVerifiedDateTimeString = _lastVerifiedDateTimeOffset.ToString(_lastVerifiedDateTimeOffset.Date < DateTimeOffset.Now.Date
                        ? "dd.MM.yyyy HH:mm:ss" : "HH:mm:ss");
                    State = CheckIpState.Check;
                    return;
                }

                // Any state other than Received shows the error view.
                State = CheckIpState.Error;
                return;
            });
        });

        await DialogLocator.CheckIpAddressDialog.ShowAsync();
        // Runs once the dialog closes, so it reopens from the None state.
        State = CheckIpState.None;
    }

    private void OnRequestRetryAttempt(object recipient, RequestRetryAttemptMessage message)
    {
        if (!message.NeedShow)
            return;

        if (message.RequestRetryType != RequestRetryType.IpLookup)
            return;

        // The first attempt clears the text, and later attempts show the counter, e.g. attempt 2
        // of 3 is formatted by FormatAttempt(2, 3).
        AttemptMessage = message.Attempt > 1
            ? RequestRetryAttemptMessage.FormatAttempt(message.Attempt, message.MaxAttempts)
            : string.Empty;
    }
}

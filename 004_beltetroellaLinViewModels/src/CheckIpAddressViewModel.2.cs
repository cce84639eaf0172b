/*
 * Runs the check-IP dialog. Opening it starts an IP refresh in the background while the dialog is
 * shown. When the refresh finishes, the IP, the state and the last-verified time are set on the UI
 * context. A retry handler registered by Initialize shows the attempt counter for info requests.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.ViewModels;

public class CheckIpAddressViewModel : ObservableObject
{
    public CheckIpAddressViewModel()
    {
        CheckIpCommand = new AsyncRelayCommand(CheckIpAddressExecuteAsync);
    }

    private CheckIpState _state;

    private string _ipAddress = string.Empty;
    
    private string _lastVerifiedDateTimeString = string.Empty;

    private DateTimeOffset _lastVerifiedDateTimeOffset;
    
    private string _attemptMessage = string.Empty;

    public IRelayCommand CheckIpCommand { get; }

    public CheckIpState State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }

    public string IpAddress
    {
        get => _ipAddress;
        private set => SetProperty(ref _ipAddress, value);
    }

    public string LastVerifiedDateTimeString
    {
        get => _lastVerifiedDateTimeString;
        private set => SetProperty(ref _lastVerifiedDateTimeString, value);
    }

    public string AttemptMessage
    {
        get => _attemptMessage;
        set => SetProperty(ref _attemptMessage, value);
    }

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<RequestRetryAttemptMessage>(this, OnRequestRetryAttempt);
    }

    /// <summary>
    /// The refresh is not awaited, so the dialog opens at once and is filled in when the refresh
    /// completes.
    /// </summary>
    private async Task CheckIpAddressExecuteAsync()
    {
        ViewModelLocator.ServersViewModel.IsPopupOpen = false;
        
        _ = Task.Run(async () =>
        {
            var (_ , state) = await ServiceLocator.IpService.RefreshInfoAsync(false);

            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                IpAddress = ServiceLocator.IpService.IpInfo?.Ip ?? string.Empty;

                State = CheckIpState.IpChecked;

                // The timestamp moves forward only on a full result; otherwise the previous one is
                // shown, or the default DateTimeOffset if no full result has arrived yet.
                if (state == IpReceivedState.Full)
                    _lastVerifiedDateTimeOffset = DateTimeOffset.Now;

                // A time from today shows only the clock, and an earlier one also shows the date.
                LastVerifiedDateTimeString = _lastVerifiedDateTimeOffset.ToString(_lastVerifiedDateTimeOffset.Date < DateTimeOffset.Now.Date ? "dd.MM.yyyy HH:mm:ss" : "HH:mm:ss");
            });
        });
        
        await DialogLocator.CheckIpAddressDialog.ShowAsync();

        // Resetting the state after the dialog closes makes the next opening start in the
        // in-progress state.
        State = CheckIpState.CheckingInProgress;
    }

    private void OnRequestRetryAttempt(object recipient, RequestRetryAttemptMessage message)
    {
        if (!message.NeedShow)
            return;

        if (message.RequestRetryType != RequestRetryType.GetInfo)
            return;

        // The counter appears only from the second attempt on; attempt 1 clears it.
        AttemptMessage = message.Attempt > 1
            ? RequestRetryAttemptMessage.FormatAttempt(message.Attempt, message.MaxAttempts)
            : string.Empty;
    }
}

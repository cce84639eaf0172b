/*
 * Runs the dialog for switching the connection's IP. Opening the dialog waits in the background
 * until an auth token is stored. It then fills IpAddresses on the UI context with the private IPs
 * first and the current server's public IPs after them. Picking an entry asks the IP service to
 * change to it, under a cancellation token that is replaced each time the dialog opens and
 * canceled when it closes. Messenger handlers, registered by Initialize, record the first IP seen
 * while connected as the default, show modal error dialogs, and update the synchronization text
 * and the try-again button during API token retries.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Ip;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using ILogger = beltetro.ellaLin.Models.Interfaces.ILogger;

namespace beltetro.ellaLin.ViewModels;

public class ChangeIpAddressViewModel : ObservableObject
{
    private readonly ILogger _logger = ServiceLocator.Logger;
    
    /// <summary>
    /// True while API token retries are being reported, so ChangeIpExecuteAsync leaves
    /// SynchronizationString alone and does not overwrite the attempt counter set by
    /// OnRequestRetryAttempt.
    /// </summary>
    private bool _isTryingSynchronize;
    
    /// <summary>
    /// First IP reported while the VPN is connected; server entries with the same IP get IsDefault,
    /// and OnIpReceived stops changing it once it is non-blank.
    /// </summary>
    private string _defaultIpAddress = string.Empty;
    
    private IpListState _state;

    private string _synchronizationString;
    private bool _isTryAgainButtonVisible;
    
    /// <summary>
    /// Shared by the background synchronization and by IP changes started from the open dialog; it
    /// is canceled when the dialog closes and replaced when the dialog opens again.
    /// </summary>
    private CancellationTokenSource _cancelChangingToken = new();
    
    /// <summary>
    /// One permit, taken without waiting, so that only one authorization retry runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _tryAgainSemaphoreSlim = new(1, 1);

    public ObservableCollection<IpListModel> IpAddresses { get; } = [];

    public ChangeIpAddressViewModel()
    {
        SelectIpCommand = new AsyncRelayCommand<IpListModel>(SelectIpExecuteAsync);
        ChangeIpCommand = new AsyncRelayCommand(ChangeIpExecuteAsync);
        TryAgainGetApiTokenCommand = new RelayCommand(TryAgainGetApiTokenExecute);
    }

    public IRelayCommand SelectIpCommand { get; }

    public IRelayCommand ChangeIpCommand { get; }

    public IRelayCommand TryAgainGetApiTokenCommand { get; }

    /// <summary>
    /// Represents the currently selected IP model in the view model.
    /// This property holds the IP information of the currently selected IP address.
    /// </summary>
    public IpListModel? SelectedIpListModel { get; private set; }

    public IpListState State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }
    
    public string SynchronizationString
    {
        get => _synchronizationString;
        set => SetProperty(ref _synchronizationString, value);
    }
    
    public bool IsTryAgainButtonVisible
    {
        get => _isTryAgainButtonVisible;
        set => SetProperty(ref _isTryAgainButtonVisible, value);
    }

    /// <summary>
    /// The handlers are registered weakly, so the registration alone does not keep this instance
    /// alive.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<IpReceivedMessage>(this, OnIpReceived);
        WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnShowError);
        WeakReferenceMessenger.Default.Register<RequestRetryAttemptMessage>(this, OnRequestRetryAttempt);
    }

    private async Task SynchronizeAsync()
    {
        // A synchronization is now running, so the next opening of the dialog shows the plain
        // synchronization text again.
        _isTryingSynchronize = false;

        var serverIp = ServiceLocator.VpnService.CurrentServer?.PublicIps;

        var selectedIp = string.Empty;

        var ip = ServiceLocator.IpService.IpInfo;

        if (ip is not null)
            selectedIp = ip.Ip;

        var publicIps =
            serverIp?.Select(p => new IpListModel
                {
                    Ip = p,
                    State = p.Equals(selectedIp, StringComparison.Ordinal) ? IpSelectingState.Active : IpSelectingState.None,
                    IsDefault = p.Equals(_defaultIpAddress, StringComparison.Ordinal)
                })
                .ToList() ?? [];

        var privateIps = ServiceLocator.IpService.PrivateIps;

        // IpAddresses and the bound properties are observed by the view, so they are changed only
        // on the UI context.
        await ProviderLocator.SynchronizationContextProvider.Run(() =>
        {
            IpAddresses.Clear();

            // Private entries are forced to IsPrivate and are never marked default, whatever flags
            // they came with.
            if (privateIps.Any())
            {
                foreach (var privateIp in privateIps)
                {
                    privateIp.IsPrivate = true;
                    privateIp.IsDefault = false;
                    IpAddresses.Add(privateIp);
                }
            }

            if (publicIps.Any())
            {
                foreach (var p in publicIps.Where(p => IpAddresses.All(ip => !ip.Ip.Equals(p.Ip, StringComparison.OrdinalIgnoreCase))))
                {
                    IpAddresses.Add(p);
                }
            }

            // This is null when no entry is Active; private entries keep the State they already
            // had, so one of them can become the selection.
            SelectedIpListModel = IpAddresses.FirstOrDefault(ipModel => ipModel.State == IpSelectingState.Active);

            State = IpListState.Loaded;
        });
    }

    private async Task SelectIpExecuteAsync(IpListModel? ipListModel)
    {
        // Passing null, or re-picking the IP that is already selected, does nothing.
        if (ipListModel is null || SelectedIpListModel?.Ip.Equals(ipListModel.Ip, StringComparison.Ordinal) == true)
            return;

        ipListModel.State = IpSelectingState.Selecting;

        try
        {
            // The token is the one canceled when the dialog closes, so closing the dialog ends a
            // pending change.
            if (await ServiceLocator.IpService.ChangeIpAsync(ipListModel.Ip, _cancelChangingToken.Token))
            {
                if (SelectedIpListModel is not null)
                    SelectedIpListModel.State = IpSelectingState.None;

                ipListModel.State = IpSelectingState.Active;

                SelectedIpListModel = ipListModel;

                await ServiceLocator.IpService.RefreshInfoAsync(true);
            }
            else
            {
                ipListModel.State = IpSelectingState.None;
            }
        }
        catch (Exception e)
        {
            ipListModel.State = IpSelectingState.None;
            
            _logger.LogError("Error in SelectIpExecuteAsync: " + e.Message);
            
            // A cancellation that surfaces as TaskCanceledException is only logged; other failures
            // show an API error dialog with the exception text capped at 200 characters.
            if (e is not TaskCanceledException)
                await DialogLocator.StatusErrorDialog.ShowAsync(new StatusErrorDialogParams
                {
                    Title = Application.Current.TryFindResource("CriticalErrorString")?.ToString() ?? "Critical Error",
                    ErrorStatusType = ErrorStatusType.ApiError,
                    FirstErrorMessage = Application.Current.TryFindResource("IpChangeProcessingErrorString")?.ToString() ?? "An error occurred while processing the IP change",
                    Endpoint = ApiEndpointFriendlyNames.GetFriendlyName("/api.php"),
                    ServerReply = ServiceLocator.TextService.LimitLength(ServiceLocator.TextService.GetExceptionDisplayMessage(e, 200), 200)
                });
        }
    }

    private async Task ChangeIpExecuteAsync()
    {
        ViewModelLocator.ServersViewModel.IsPopupOpen = false;
        
        // During token retries the text already carries the attempt counter, so it is kept.
        if (!_isTryingSynchronize)
            SynchronizationString = Application.Current.TryFindResource("SynchronizationString")?.ToString() ?? "Synchronization...";
        
        var cts = new TaskCompletionSource();
        
        // Work started for an earlier opening is canceled before a fresh source is issued for this
        // one.
        await _cancelChangingToken.CancelAsync();
        
        _cancelChangingToken = new CancellationTokenSource();
        
        _ = Task.Run(async () =>
        {
            var token = SettingsProvider.Instance.GetSetting<string>("AuthToken", string.Empty);
            
            // Polls every 2 seconds until a token is stored; the loop stops early once the dialog
            // has closed and cts is completed.
            while (string.IsNullOrWhiteSpace(token))
            {
                if (cts.Task.IsCompleted)
                    break;
                
                await Task.Delay(2000);
                
                token = SettingsProvider.Instance.GetSetting<string>("AuthToken", string.Empty);
            }

            // Skipped only when the dialog was cancelled; if it closed with another result before
            // a token appeared, the loop exits and synchronization still runs.
            if (!cts.Task.IsCanceled)
                await SynchronizeAsync();
        }, _cancelChangingToken.Token);
        
        // The dialog is shown while the background task is still waiting or synchronizing, and
        // this await returns only when the dialog closes.
        var dialogResult = await DialogLocator.ListIpAddressesDialog.ShowAsync();

        await _cancelChangingToken.CancelAsync();

        // Completing cts is what lets the polling loop above stop.
        if (dialogResult.OperationResult == OperationResult.Cancelled)
            cts.TrySetCanceled();
        else
            cts.TrySetResult();
    }

    private void OnIpReceived(object recipient, IpReceivedMessage message)
    {
        // Only the first IP received while connected is kept; later messages, and any message
        // received while not connected, are ignored.
        if (ServiceLocator.VpnService.CurrentState != VpnState.Connected || !string.IsNullOrWhiteSpace(_defaultIpAddress))
            return;

        if (message.IpInfo is not null)
            _defaultIpAddress = message.IpInfo.Ip;
    }
    
    private void OnShowError(object recipient, StatusChangedMessage message)
    {
        if (message.IsAuthError)
            return;
        
        // A modal appears only for a plain error that asks for one; auth errors were already
        // filtered out above.
        if (message is { Status: StatusType.Error, ProgressStatusType: ProgressStatusType.None, NeedToShowModal: true })
        {
            // Not awaited, so the handler returns while the dialog is shown on the UI context.
            ProviderLocator.SynchronizationContextProvider.Run(async () =>
            {
                // Messages must hold at least one element for the title; items 1 and 2 may be
                // missing, giving null before they are capped at 200 characters.
                await DialogLocator.StatusErrorDialog.ShowAsync(new StatusErrorDialogParams
                {
                    Title = message.Messages[0] ?? "Error",
                    ErrorStatusType = message.ErrorStatusType,
                    FirstErrorMessage = ServiceLocator.TextService.LimitLength(message.Messages.ElementAtOrDefault(1), 200),
                    SecondErrorMessage = ServiceLocator.TextService.LimitLength(message.Messages.ElementAtOrDefault(2), 200),
                    Endpoint = message.Endpoint,
                    StatusCode = message.StatusCode,
                    RequestId = message.RequestId,
                    ServerReply = message.ServerReply
                });
            });
        }
    }
    
    private void OnRequestRetryAttempt(object recipient, RequestRetryAttemptMessage message)
    {
        if (!message.NeedShow)
            return;

        if (message.RequestRetryType != RequestRetryType.GetApiToken)
            return;
        
        // When retries are finished, the counter is dropped from the text and the try-again button
        // is offered.
        if (message.IsFinished)
        {
            _isTryingSynchronize = false;
            SynchronizationString =
                Application.Current.TryFindResource("SynchronizationString")?.ToString() ?? "Synchronization...";
            IsTryAgainButtonVisible = true;
        }
        else
        {
            // While retrying, the attempt text is appended and ChangeIpExecuteAsync is kept from
            // resetting it.
            _isTryingSynchronize = true;
            SynchronizationString =
                $"{Application.Current.TryFindResource("SynchronizationString")?.ToString() ?? "Synchronization..."} {message.FormatAttempt()}";
        }
    }
    
    private void TryAgainGetApiTokenExecute()
    {
        // If an attempt is still running, the click is ignored instead of waiting for it.
        if (!_tryAgainSemaphoreSlim.Wait(0))
            return;
        
        IsTryAgainButtonVisible = false;

        // Not awaited, so the command returns at once; after a successful authorization the button
        // stays hidden.
        Task.Run(async () =>
        {
            try
            {
                await ServiceLocator.VpnConnectService.AuthorizeAsync(CancellationToken.None);
            }
            catch (Exception e)
            {
                _logger.LogError("Error in TryAgainGetApiTokenExecute: " + e.Message);

                await ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    IsTryAgainButtonVisible = true;
                });
            }
            finally
            {
                // Release always runs, so a failed attempt does not leave the button ignoring
                // clicks from then on.
                _tryAgainSemaphoreSlim.Release();
            }
        });
    }
}

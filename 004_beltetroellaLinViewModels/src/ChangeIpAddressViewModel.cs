/*
 * View model behind the IP picker dialog: it lists private IPs and the current server's public
 * IPs, marks the active and default entries, and asks the IP service to switch the address.
 * ChangeIpExecuteAsync opens the dialog and, in the background, waits for an auth token before
 * SynchronizeAsync rebuilds IpAddresses on the synchronization context. Closing the dialog cancels
 * that wait through _cancelChangingToken, and the same token is passed to IP change requests.
 * Initialize must run first to subscribe to messenger messages, which set the default IP, show
 * throttled error dialogs and drive the retry text and try-again button.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using VpnManager.Abstracts.Entities;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Ip;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

public class ChangeIpAddressViewModel : ObservableObject
{
    /// <summary>
    /// Minimum gap between error dialogs while VpnService.ShouldSuppressConnectErrors is set;
    /// errors that arrive sooner are only logged.
    /// </summary>
    private static readonly TimeSpan RecoveryErrorDialogInterval = TimeSpan.FromMinutes(5);

    private readonly ILogger _logger = ServiceLocator.Logger;
    
    /// <summary>
    /// True while an API-token retry is in progress, so ChangeIpExecuteAsync leaves the retry
    /// attempt text in place; cleared when retries finish or synchronization runs.
    /// </summary>
    private bool _isTryingSynchronize;
    private DateTime _lastRecoveryErrorDialogUtc = DateTime.MinValue;
    /// <summary>
    /// Taken from the first IP received while connected and only written while empty, so later
    /// messages don't change it; used to flag IsDefault on public entries.
    /// </summary>
    private string _defaultIpAddress = string.Empty;

    /// <summary>
    /// Cancelled and replaced on each ChangeIpExecuteAsync run; because SelectIpExecuteAsync passes
    /// its token, closing the dialog also cancels a pending IP change.
    /// </summary>
    private CancellationTokenSource _cancelChangingToken = new();

    /// <summary>
    /// Lets only one authorization retry run; it is taken without waiting and released when the
    /// background attempt ends.
    /// </summary>
    private readonly SemaphoreSlim _tryAgainSemaphoreSlim = new(1, 1);

    private IpListState state;
    public IpListState State { get => state; set => SetProperty(ref state, value); }

    private string? synchronizationString;
    public string? SynchronizationString { get => synchronizationString; set => SetProperty(ref synchronizationString, value); }

    private bool isTryAgainButtonVisible;
    public bool IsTryAgainButtonVisible { get => isTryAgainButtonVisible; set => SetProperty(ref isTryAgainButtonVisible, value); }

    public ObservableCollection<IpListModel> IpAddresses { get; } = [];

    public IRelayCommand SelectIpCommand { get; }
    public IRelayCommand ChangeIpCommand { get; }
    public IRelayCommand TryAgainGetApiTokenCommand { get; }
    /// <summary>
    /// The entry currently in the Selected state, or null; set by SynchronizeAsync and after a
    /// successful change.
    /// </summary>
    public IpListModel? SelectedIpListModel { get; private set; }

    public ChangeIpAddressViewModel()
    {
        SelectIpCommand = new AsyncRelayCommand<IpListModel?>(SelectIpExecuteAsync);
        ChangeIpCommand = new AsyncRelayCommand(ChangeIpExecuteAsync);
        TryAgainGetApiTokenCommand = new RelayCommand(TryAgainGetApiTokenExecute);
    }

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<IpReceivedMessage>(this, OnIpReceived);
        WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnShowError);
        WeakReferenceMessenger.Default.Register<RequestRetryAttemptMessage>(this, OnRequestRetryAttempt);
    }

    /// <summary>
    /// Reads service data on the calling thread, then replaces the collection inside
    /// SynchronizationContextProvider.Run because IpAddresses is bound to the view.
    /// </summary>
    private async Task SynchronizeAsync()
    {
        _isTryingSynchronize = false;

        var selectedIp = string.Empty;
        var ipInfo = ServiceLocator.IpService.IpInfo;
        if (ipInfo is not null)
            selectedIp = ipInfo.Ip;

        // A public IP equal to the current IpInfo.Ip is marked Selected, and one equal to
        // _defaultIpAddress is marked IsDefault, both by exact ordinal match; with no server or no
        // list the result is empty.
        var publicIps = ServiceLocator.VpnService.CurrentServer?.PublicIps?.Select(p => new IpListModel
        {
            Ip = p,
            State = p.Equals(selectedIp, StringComparison.Ordinal) ? IpSelectingState.Selected : IpSelectingState.None,
            IsDefault = p.Equals(_defaultIpAddress, StringComparison.Ordinal)
        }).ToList() ?? [];
        var privateIps = ServiceLocator.IpService.PrivateIps;

        ProviderLocator.SynchronizationContextProvider.Run(() =>
        {
            IpAddresses.Clear();

            if (privateIps.Any())
            {
                // Private entries go first and are forced non-default, whatever flags they
                // carried.
                foreach (var privateIp in privateIps)
                {
                    privateIp.IsPrivate = true;
                    privateIp.IsDefault = false;
                    IpAddresses.Add(privateIp);
                }
            }

            if (publicIps.Any())
            {
                var filteredPublicIps = publicIps.Where(p => IpAddresses.All(ip =>
                    !ip.Ip.Equals(p.Ip, StringComparison.OrdinalIgnoreCase)));

                foreach (var filteredPublicIp in filteredPublicIps)
                    IpAddresses.Add(filteredPublicIp);
            }

            // Null when no entry is Selected, for example when the current IP is in neither list.
            SelectedIpListModel = IpAddresses.FirstOrDefault(ipModel => ipModel.State == IpSelectingState.Selected);

            State = IpListState.Show;
        });
    }

    private async Task SelectIpExecuteAsync(IpListModel? ipListModel)
    {
        // Ignores null and a click on the already selected IP, so no change request is sent for
        // them.
        if (ipListModel is null || SelectedIpListModel?.Ip.Equals(ipListModel.Ip, StringComparison.Ordinal) == true)
            return;

        // Every path below sets the entry back to None or to Selected, so Processing never stays
        // after the call.
        ipListModel.State = IpSelectingState.Processing;

        try
        {
            // On success the old selection is cleared before the new one is marked, which keeps at
            // most one Selected entry; a false result only reverts the clicked entry.
            if (await ServiceLocator.IpService.ChangeIpAsync(ipListModel.Ip,_cancelChangingToken.Token))
            {
                if (SelectedIpListModel is not null)
                    SelectedIpListModel.State = IpSelectingState.None;

                ipListModel.State = IpSelectingState.Selected;
                SelectedIpListModel = ipListModel;
            }
            else
                ipListModel.State = IpSelectingState.None;
        }
        catch (Exception ex)
        {
            ipListModel.State = IpSelectingState.None;
            _logger.LogError($"Error in SelectIpExecuteAsync: {ex.Message}");

            // A cancelled change, such as one cut off by closing the dialog, is logged but shows
            // no dialog.
            if (ex is TaskCanceledException)
                return;

            
            // The exception text is limited to 200 characters when formatted and again by
            // LimitLength.
            await DialogLocator.StatusErrorDialog.ShowAsync(new StatusErrorDialogParams
            {
                Title = Application.Current.TryFindResource("CriticalErrorString")?.ToString() ?? "Critical Error",
                ErrorStatusType = ErrorStatusType.Warning,
                FirstErrorMessage = Application.Current.TryFindResource("IpChangeProcessingErrorString")?.ToString()
                                    ?? "An error occurred while processing the IP change",
                Endpoint = ApiEndpointFriendlyNames.GetFriendlyName("/api.php"),
                ServerReply = ServiceLocator.TextService.LimitLength(
                    ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200), 200)
            });
        }
    }

    private async Task ChangeIpExecuteAsync()
    {
        ViewModelLocator.ServersViewModel.IsPopupOpen = false;

        // Keeps a retry attempt text already shown by OnRequestRetryAttempt from being reset.
        if (!_isTryingSynchronize)
            SynchronizationString = Application.Current.TryFindResource("SynchronizationString")?.ToString() ?? "Synchronization...";

        // Stops any earlier background sync still waiting for a token, then gives this run a fresh
        // source.
        await _cancelChangingToken.CancelAsync();
        _cancelChangingToken = new CancellationTokenSource();
        var token = _cancelChangingToken.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                var authToken = SettingsProvider.Instance.GetSetting("AuthToken", string.Empty);

                // Polls every 2 seconds for up to 30 tries, about one minute; a token present at
                // the start skips the loop, and cancellation during Task.Delay throws and is
                // swallowed below.
                for (var attempt = 0;
                     string.IsNullOrWhiteSpace(authToken) && attempt < 30;
                     attempt++)
                {
                    await Task.Delay(2000, token);
                    authToken = SettingsProvider.Instance.GetSetting("AuthToken", string.Empty);
                }

                // Without a token after polling, and only if not cancelled, shows a fallback
                // message and the try-again button.
                if (!string.IsNullOrWhiteSpace(authToken) && !token.IsCancellationRequested)
                    await SynchronizeAsync();
                else if (!token.IsCancellationRequested)
                    ProviderLocator.SynchronizationContextProvider.Run(() =>
                    {
                        SynchronizationString = "Authorization is unavailable. Please try again.";
                        IsTryAgainButtonVisible = true;
                    });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to synchronize IP addresses: {ex.Message}");
            }
        });

        // Returns only when the dialog closes; the background task runs meanwhile.
        await DialogLocator.ListIpAddressesDialog.ShowAsync();

        // Closing the dialog cancels the token polling and any IP change still in flight.
        await _cancelChangingToken.CancelAsync();
    }
    
    private void OnIpReceived(object recipient, IpReceivedMessage message)
    {
        // Ignores messages that arrive before connecting or after a default is stored.
        if (ServiceLocator.VpnService.CurrentState == VpnState.Connected && string.IsNullOrWhiteSpace(_defaultIpAddress))
        {
            var ipInfo = message.IpInfo;
            if (ipInfo is not null)
                _defaultIpAddress = ipInfo.Ip;
        }
    }

    /// <summary>
    /// Auth errors are skipped here.
    /// </summary>
    private void OnShowError(object recipient, StatusChangedMessage message)
    {
        if (message.IsAuthError)
            return;

        // Only a modal error status with no progress state leads to a dialog.
        if (message is { Status: StatusType.Error, ProgressStatusType: ProgressStatusType.None, NeedToShowModal: true })
        {
            // During automatic protocol connection errors are only logged.
            if (ServiceLocator.AutoProtocolConnectService.IsAutoConnecting)
            {
                _logger.LogInformation($"Error dialog suppressed during Auto: {message.Messages.ElementAtOrDefault(0)}");
                return;
            }

            // While recovery suppression is on, at most one dialog per five minutes: after a
            // dialog at minute 0, an error at minute 3 is only logged and one at minute 6 is shown
            // and restarts the interval.
            if (ServiceLocator.VpnService.ShouldSuppressConnectErrors)
            {
                var nowUtc = DateTime.UtcNow;
                if (nowUtc - _lastRecoveryErrorDialogUtc < RecoveryErrorDialogInterval)
                {
                    _logger.LogInformation($"Error dialog suppressed while reconnecting: {message.Messages.ElementAtOrDefault(0)}");
                    return;
                }

                _lastRecoveryErrorDialogUtc = nowUtc;
            }

            // Without an application dispatcher the error is dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            // The dialog runs on the UI thread without being awaited, so failures are caught and
            // logged inside the lambda.
            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Messages[0] is the title and the optional second and third messages are
                    // bodies capped at 200 characters.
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
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError($"Failed to show the error dialog: {ex}");
                }
            });
        }
    }

    /// <summary>
    /// Reacts only to visible retries of the API-token request.
    /// </summary>
    private void OnRequestRetryAttempt(object recipient, RequestRetryAttemptMessage message)
    {
        if (!message.NeedShow)
            return;

        if (message.RequestRetryType != RequestRetryType.GetApiToken)
            return;

        // When retries end, restores the plain text and offers the try-again button; otherwise it
        // sets _isTryingSynchronize and appends the attempt counter.
        if (message.IsFinished)
        {
            _isTryingSynchronize = false;

            SynchronizationString = Application.Current.TryFindResource("SynchronizationString")?.ToString() ?? "Synchronization...";

            IsTryAgainButtonVisible = true;

            return;
        }

        _isTryingSynchronize = true;

        SynchronizationString = $"{Application.Current.TryFindResource("SynchronizationString")?.ToString() ?? "Synchronization..."} {message.FormatAttempt()}";
    }

    private void TryAgainGetApiTokenExecute()
    {
        // Wait(0) returns at once, so a click while an attempt is running is ignored.
        if (!_tryAgainSemaphoreSlim.Wait(0))
            return;

        // The button stays hidden after a successful retry and is shown again only on failure.
        IsTryAgainButtonVisible = false;

        _ = Task.Run(async () =>
        {
            try
            {
                await ServiceLocator.VpnConnectService.AuthorizeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to retry VPN authorization: {ex.Message}");
                // The button state is set through the synchronization context because this runs on
                // a pool thread.
                ProviderLocator.SynchronizationContextProvider.Run(() => { IsTryAgainButtonVisible = true; });
            }
            finally
            {
                _tryAgainSemaphoreSlim.Release();
            }
        });
    }
}

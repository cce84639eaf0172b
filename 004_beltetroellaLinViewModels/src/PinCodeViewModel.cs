/*
 * Checks an access code typed by the user. Codes of exactly six characters go to the PIN check and
 * codes of 12 to 20 characters go to the code check, and each check starts through a 500 ms
 * debouncer. A semaphore lets one check run at a time, and one current CancellationTokenSource,
 * swapped under a lock, lets newer input or Cancel abandon an older check. Each check clears
 * IsSigningIn only while it still owns the current token, then releases and disposes that token.
 * Status and auth-state messages update the progress text, the error and IsSigningIn, and
 * navigating to the email-sent page resets the form for the last entered email.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

public class PinCodeViewModel : ObservableObject
{
    #region Constants

    private const int ShortCodeLength = 6;
    private const int MinLongCodeLength = 12;
    private const int MaxLongCodeLength = 20;
    private const int ShortCodeDebounceMilliseconds = 500;

    #endregion

    #region Constructor

    public PinCodeViewModel()
    {
        NotFoundMessageCommand = new RelayCommand(NotFoundMessageExecute);
        ContinueCommand = new RelayCommand(ContinueExecute);
        CancelCommand = new RelayCommand(CancelExecute);

        // Status and auth-state messages are handled from construction on, while navigation
        // handling waits for Initialize.
        WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
    }

    #endregion

    #region Fields

    private readonly Debouncer _shortCodeDebouncer = new(ShortCodeDebounceMilliseconds);
    /// <summary>
    /// With one slot, a check waits here until the previous check releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _checkingSemaphore = new(1, 1);
    /// <summary>
    /// Guards every read and swap of _checkingCancellationTokenSource, which both the debounced
    /// checks and the commands touch.
    /// </summary>
    private readonly object _checkingCancellationGate = new();
    /// <summary>
    /// Token source of the newest check, or null when none is pending. Only the check that owns it
    /// may clear IsSigningIn and null this field.
    /// </summary>
    private CancellationTokenSource? _checkingCancellationTokenSource;

    private bool _isSigningIn;
    private string _code = string.Empty;
    private string _tempMail = string.Empty;
    private string _error = string.Empty;
    private string _progressStep = string.Empty;

    #endregion

    #region Commands

    public ICommand NotFoundMessageCommand { get; }

    public ICommand ContinueCommand { get; }

    public ICommand CancelCommand { get; }

    #endregion

    #region Properties

    public bool IsSigningIn
    {
        get => _isSigningIn;
        set => SetProperty(ref _isSigningIn, value);
    }

    public string Code
    {
        get => _code;
        set
        {
            if (SetProperty(ref _code, value))
            {
                // Only a real change starts a check, which is why ContinueExecute calls
                // OnCodeChanged directly to retry an unchanged code.
                OnCodeChanged(value);
            }
        }
    }

    public string TempMail
    {
        get => _tempMail;
        set => SetProperty(ref _tempMail, value);
    }

    public string Error
    {
        get => _error;
        set
        {
            // Errors and progress text exclude each other: a non-blank value clears the other one,
            // and clearing sets an empty value, which ends the chain.
            if (SetProperty(ref _error, value) && !string.IsNullOrWhiteSpace(value))
            {
                ProgressStep = string.Empty;
            }
        }
    }

    public string ProgressStep
    {
        get => _progressStep;
        set
        {
            if (SetProperty(ref _progressStep, value) && !string.IsNullOrWhiteSpace(value))
            {
                Error = string.Empty;
            }
        }
    }

    #endregion

    #region Public methods

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
    }

    private void NotFoundMessageExecute()
    {
    }

    private void ContinueExecute()
    {
        if (string.IsNullOrWhiteSpace(Code))
        {
            Error = Application.Current.TryFindResource("CodeFieldEmpty")?.ToString()
                ?? "The code field cannot be empty.";
            return;
        }

        var codeLength = Code.Length;

        // Accepted lengths are exactly 6 or 12 to 20. For example, 4 or 9 characters stop here,
        // and 25 characters fall through to the next check.
        if (codeLength < ShortCodeLength || (codeLength > ShortCodeLength && codeLength < MinLongCodeLength))
        {
            Error = Application.Current.TryFindResource("EnterValidCode")?.ToString()
                ?? "Enter a valid code.";
            return;
        }

        if (codeLength > MaxLongCodeLength)
        {
            Error = Application.Current.TryFindResource("CodeIsTooLong")?.ToString()
                ?? "The subscription code is too long. Enter no more than 20 digits.";
            return;
        }

        // Takes the same path as typing, so the check still starts through the debouncer.
        OnCodeChanged(Code);
    }

    private void OnCodeChanged(string code)
    {
        // The token source is created inside the debounced lambda, so an earlier check is
        // cancelled only when the delayed action actually runs. The lambda captures code as it was
        // at this change.
        if (code.Length == ShortCodeLength)
        {
            _ = _shortCodeDebouncer.DebounceAsync(async () =>
                await CheckShortCodeAsync(code, CreateCheckingCancellationTokenSource()));

            return;
        }

        // Any other length drops the pending debounced action. Lengths below 6, 7 to 11 and above
        // 20 start nothing new.
        _shortCodeDebouncer.Cancel();

        if (code.Length is >= MinLongCodeLength and <= MaxLongCodeLength)
        {
            _ = _shortCodeDebouncer.DebounceAsync(async () =>
                await CheckLongCodeAsync(code, CreateCheckingCancellationTokenSource()));
        }
    }

    protected async Task CheckShortCodeAsync(string code, CancellationTokenSource cancellationTokenSource)
    {
        var isSemaphoreAcquired = false;
        var cancellationToken = cancellationTokenSource.Token;

        try
        {
            // If the token is cancelled during the wait, WaitAsync throws and the filtered catch
            // swallows the exception. isSemaphoreAcquired then stays false, so nothing is
            // released.
            await _checkingSemaphore.WaitAsync(cancellationToken);
            isSemaphoreAcquired = true;
            // Newer input may have cancelled this check while it waited its turn.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            IsSigningIn = true;
            Error = string.Empty;

            var isValid = await ServiceLocator.AuthService.CheckPinCodeAsync(
                code,
                TempMail,
                true,
                cancellationToken);

            // Drops a result that arrives after the check was superseded, so that result can
            // neither navigate nor overwrite the error.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (isValid)
            {
                WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.RequestConfirmationCodePage));
                return;
            }

            Error = Application.Current.TryFindResource("InvalidPinCodeString")?.ToString()
                ?? "Invalid PIN. Make sure it's correct";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is requested when the user changed the input or cancelled the check.
        }
        catch (Exception ex)
        {
            // Any other failure shows its message, and the Error setter clears the progress text.
            Error = ex.Message;
        }
        finally
        {
            if (isSemaphoreAcquired)
            {
                _checkingSemaphore.Release();
            }

            // If a newer check now owns IsSigningIn, a superseded check leaves the flag alone.
            if (IsCurrentCheckingTokenSource(cancellationTokenSource))
            {
                IsSigningIn = false;
            }

            ClearCheckingTokenSource(cancellationTokenSource);
        }
    }

    protected async Task CheckLongCodeAsync(string code, CancellationTokenSource cancellationTokenSource)
    {
        var isSemaphoreAcquired = false;
        var cancellationToken = cancellationTokenSource.Token;
        // Read once so that the finally block checks State on the same service instance.
        var authService = ServiceLocator.AuthService;

        try
        {
            await _checkingSemaphore.WaitAsync(cancellationToken);
            isSemaphoreAcquired = true;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            IsSigningIn = true;

            var authResult = await authService.CheckCodeAsync(code, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (authResult.Result)
            {
                authService.SetState(AuthState.LoggedIn);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is requested when the user changed the input or cancelled the check.
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            if (isSemaphoreAcquired)
            {
                _checkingSemaphore.Release();
            }

            // After a successful login IsSigningIn stays true, and OnAuthStateChanged clears it on
            // logout.
            if (authService.State != AuthState.LoggedIn && IsCurrentCheckingTokenSource(cancellationTokenSource))
            {
                IsSigningIn = false;
            }

            ClearCheckingTokenSource(cancellationTokenSource);
        }
    }

    private void OnStatusChanged(object recipient, StatusChangedMessage message)
    {
        switch (message.Status)
        {
            case StatusType.Information:
                // Only the first entry is read, so Messages must hold at least one. Other status
                // types are ignored.
                ProgressStep = message.Messages[0];
                break;
            case StatusType.Error:
                Error = message.Messages[0];
                break;
        }
    }

    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        // Only the email-sent page resets the form, and other navigations leave it as it is.
        if (message.Page != PagesEnum.EmailSentPage)
        {
            return;
        }

        TempMail = ServiceLocator.AuthService.LastEnteredEmail;
        Error = string.Empty;
        ProgressStep = string.Empty;
        // When Code was not already empty, this goes through OnCodeChanged, which drops any
        // pending debounced action.
        Code = string.Empty;
    }

    private void CancelExecute()
    {
        _shortCodeDebouncer.Cancel();
        // The token is cancelled but left in place. The running check sees the cancellation, and
        // its finally block nulls and disposes the token.
        CancelCurrentCheckingToken();
        IsSigningIn = false;
        ProgressStep = string.Empty;
    }

    private CancellationTokenSource CreateCheckingCancellationTokenSource()
    {
        lock (_checkingCancellationGate)
        {
            // Cancelling the previous source makes an older check stop at its next cancellation
            // point. That check later disposes the source, because the source is cancelled.
            _checkingCancellationTokenSource?.Cancel();
            _checkingCancellationTokenSource = new CancellationTokenSource();
            return _checkingCancellationTokenSource;
        }
    }

    private void CancelCurrentCheckingToken()
    {
        lock (_checkingCancellationGate)
        {
            _checkingCancellationTokenSource?.Cancel();
        }
    }

    private bool IsCurrentCheckingTokenSource(CancellationTokenSource cancellationTokenSource)
    {
        lock (_checkingCancellationGate)
        {
            return ReferenceEquals(_checkingCancellationTokenSource, cancellationTokenSource);
        }
    }

    private void ClearCheckingTokenSource(CancellationTokenSource cancellationTokenSource)
    {
        var shouldDisposeTokenSource = false;

        lock (_checkingCancellationGate)
        {
            if (ReferenceEquals(_checkingCancellationTokenSource, cancellationTokenSource))
            {
                _checkingCancellationTokenSource = null;
                shouldDisposeTokenSource = true;
            }
        }

        // A source is disposed when it was the current one and has just been detached, or when it
        // was already cancelled by a replacement or by CancelExecute. Disposal happens outside the
        // lock.
        if (shouldDisposeTokenSource || cancellationTokenSource.IsCancellationRequested)
        {
            cancellationTokenSource.Dispose();
        }
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        // Only logout clears the flag, which also resets it after a long-code login left it set.
        if (message.CurrentState == AuthState.LoggedOut)
        {
            IsSigningIn = false;
        }
    }

    #endregion
}

/*
 * Manages sign-in for a subscription code, which is either entered directly or obtained through an
 * email and PIN exchange, and keeps the current authentication state. Codes are checked against
 * HTTP endpoints, with per-attempt timeouts and retry delays taken from a retry provider. Results
 * are stored by sending settings-change messages and by writing the code list to a JSON file named
 * "data". The in-memory AvailableCodes list is shared by loading, PIN checks, code selection and
 * sign-out. UI status goes out as StatusChangedMessage through the weak-reference messenger, and
 * setting the state to NotLogged runs the sign-out cleanup.
 */
#region

using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

#endregion

namespace beltetro.ellaLin.Core.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Models;
using Models.Constants;
using Models.Enums;
using Models.Interfaces;
using Models.Messages;
using Providers;
using beltetro.ellaLin.Helpers;
using Settings;

public partial class AuthService : IAuthService
{
    /// <summary>
    /// Raised by SetState with the new state, after the AuthStateChangedMessage has been sent.
    /// </summary>
    public event EventHandler<AuthState>? AuthStateChanged;
    /// <summary>
    /// Raised with the matching AuthErrorCode from CheckPinCodeAsync for an invalid PIN, and from
    /// CheckCodeAsync's HTTP error, empty body, unparsable body and exception paths.
    /// </summary>
    public event EventHandler<AuthErrorCode>? ErrorCodeChanged;
    /// <summary>
    /// Raised by SetSavedCode whenever it stores a non-empty code, including the re-save done
    /// during InitializeAsync.
    /// </summary>
    public event EventHandler? ActiveCodeChanged;

    /// <summary>
    /// Both dependencies are resolved once from ServiceLocator when the instance is created.
    /// </summary>
    private readonly IHttpRequestBuilderFactory _requestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;
    private readonly ILogger _logger = ServiceLocator.Logger;
    /// <summary>
    /// Server result strings that mean the code or email was not accepted. The set uses the default
    /// case-sensitive comparer, so only exact matches count, unlike the case-insensitive checks
    /// against the constants below.
    /// </summary>
    private readonly HashSet<string> _wrongEmailOrCodeErrorMessages = ["WRONG_CODE", "NOCODE", "NOTFOUND"];

    /// <summary>
    /// Server result values that CheckCodeAsync compares case-insensitively to choose the error
    /// title.
    /// </summary>
    private const string WrongEmail = "WRONG_EMAIL";
    private const string TooFast = "TOOFAST";
    
    /// <summary>
    /// Null until the first SetState call, so that first call always passes the equality check,
    /// even for NotLogged.
    /// </summary>
    public AuthState? State { get; private set; }
    /// <summary>
    /// Set by AuthorizeAsync when the input is an email address.
    /// </summary>
    public string LastEnteredEmail { get; set; } = string.Empty;
    /// <summary>
    /// Cache of known codes. UpdateAvailableCodes and CheckPinCodeAsync fill it, SignOut empties
    /// it, and SetSavedCode searches it to update the matching entry's activation and expiry.
    /// </summary>
    public List<ActivationCode> AvailableCodes { get; } = [];

    /// <summary>
    /// InitializeAsync sets this to true only while its SetSavedCode call runs, so it is also true
    /// while the ActiveCodeChanged handlers raised from that call execute.
    /// </summary>
    public bool IsInitialStartupLoad { get; set; }

    /// <summary>
    /// Reads the SelectedCode setting and maps an empty string to null, so an unset value and an
    /// empty one look the same to callers.
    /// </summary>
    public string? GetSelectedCode()
    {
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
        return string.IsNullOrEmpty(code) ? null : code;
    }

    /// <summary>
    /// Rebuilds AvailableCodes from the stored selection and the saved file. Without force it does
    /// nothing once the list has any entry, which keeps earlier data. With force it clears the list
    /// first and writes the merged result back to the file.
    /// </summary>
    public void UpdateAvailableCodes(bool force = false)
    {
        if (!force && AvailableCodes.Any())
        {
            return;
        }
        
        AvailableCodes.Clear();
        
        var selectedCode = GetSelectedCode();

        if (!string.IsNullOrEmpty(selectedCode))
        {
            // We need to populate selectedCode into availableCodes
            var expireDate = DateTimeOffset.FromUnixTimeSeconds((long)SettingsProvider.Instance.GetSetting<ulong>("SelectedCodeExpires"));
            var now = DateTimeOffset.UtcNow;
            var diff = expireDate - now;
            // Whole days left, rounded down. An expiry 2.5 days ahead gives 2. An expiry one hour
            // ago gives -1, which the next line raises to 0, and RemainingTimeSpan is likewise
            // clamped to zero.
            var daysRemaining = (int)Math.Floor(diff.TotalDays);
            if (daysRemaining < 0) daysRemaining = 0;
            // A positive value means the code was activated. It is copied onto the entry only in
            // that case; otherwise Activated is left untouched.
            var activatedTs = SettingsProvider.Instance.GetSetting<long>("SelectedCodeActivatedTimestamp");

            var activationCode = new ActivationCode
            {
                Code = selectedCode,
                DaysRemaining = daysRemaining,
                // IsActivated is true if the code has been used (Activated timestamp is > 0) or if the expiration date has not passed yet
                IsActivated = activatedTs > 0 || expireDate > now,
                RemainingTimeSpan = diff.TotalSeconds > 0 ? diff : TimeSpan.Zero,
                ExpiresAt = expireDate
            };

            if (activatedTs > 0)
            {
                activationCode.Activated = activatedTs;
            }

            AvailableCodes.Add(activationCode);
        }

        // Saved codes are merged only when a user email is stored. The file read here is the one
        // that CheckPinCodeAsync writes after a successful PIN check.
        var userEmail = SettingsProvider.Instance.GetSetting<string?>("UserEmail");
        if (!string.IsNullOrWhiteSpace(userEmail))
        {
            var codes = JsonFileHelper.ReadJson<List<ActivationCode>>(Constants.AppDataVersionFolder, "data");
            // When reading gives null, the list keeps only the selected code, if there is one.
            if (codes != null)
            {
                // Entries whose Code is already in the list, such as the selected code added
                // above, are skipped. The entry built from settings therefore wins over the saved
                // copy.
                foreach (var code in codes.Where(code => !AvailableCodes.Exists(c => c.Code == code.Code)))
                {
                    AvailableCodes.Add(code);
                }

                // Only a forced rebuild writes the merged list back, so the selected code becomes
                // part of the file.
                if (force)
                {
                    JsonFileHelper.WriteJson(AvailableCodes, Constants.AppDataVersionFolder, "data");
                }
            }
        }
    }

    /// <summary>
    /// Restores the authentication state at startup. It first uses a stored selected code and its
    /// expiry, and otherwise falls back to the saved codes of a stored email. Any exception resets
    /// to a signed-out state with no saved code.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var code = string.Empty;
            long currentTimestamp = 0;
            var state = AuthState.NotLogged;
            
            // Phase 1: Trying to load from saved code
            var selectedCode = GetSelectedCode();
            if (!string.IsNullOrWhiteSpace(selectedCode))
            {
                code = selectedCode;
                var duration = (long)SettingsProvider.Instance.GetSetting<ulong>("SelectedCodeExpires");
                var time = DateTimeOffset.Now.ToUnixTimeSeconds();
                // Seconds left until the stored expiry. For example, an expiry of 1,000,000 and a
                // current time of 999,400 give 600 and the Logged state; zero or less gives
                // NotLogged.
                currentTimestamp = duration - time;
                state = currentTimestamp > 0 ? AuthState.Logged : AuthState.NotLogged;
            }
            // Phase 2: If no saved code, check if email was saved
            else if (!string.IsNullOrWhiteSpace(SettingsProvider.Instance.GetSetting<string?>("UserEmail")))
            {
                // Forces a reload from the file, so the check below sees the saved codes even if
                // the list already had entries.
                UpdateAvailableCodes(true);
                
                // Picks the first entry whose Days is positive. Its code and remaining time then
                // go through the same save path as a stored code.
                var firstActiveCode = AvailableCodes.FirstOrDefault(c => c != null && c.Days > 0);

                state = firstActiveCode == null ? AuthState.NotLogged : AuthState.Logged;
                code = firstActiveCode?.Code ?? string.Empty;
                
                if (firstActiveCode?.DaysRemaining > 0)
                {
                    // DaysRemaining is converted to seconds for SetSavedCode, so 3 days become
                    // 259,200. With 0 days the timestamp stays 0 and the code is not re-saved.
                    currentTimestamp = firstActiveCode.DaysRemaining * 86400L;
                }
            }

            // The state is set before the code is saved. Whenever the state here is NotLogged,
            // SetState runs SignOut and the timestamp is not positive, so the re-save below is
            // skipped.
            SetState(state);

            // Re-saving recomputes the expiry from the current time and raises ActiveCodeChanged.
            // The finally block resets IsInitialStartupLoad even if the save throws.
            if (!string.IsNullOrEmpty(code) && currentTimestamp > 0)
            {
                IsInitialStartupLoad = true;
                try
                {
                    SetSavedCode(code, currentTimestamp);
                }
                finally
                {
                    IsInitialStartupLoad = false;
                }
            }
        }
        catch
        {
            // Any failure during restore leaves no selected code and the NotLogged state, which
            // also runs SignOut.
            SetSavedCode("");
            SetState(AuthState.NotLogged);
        }
    }

    /// <summary>
    /// Routes the input. An email address starts the PIN flow by requesting a code by mail;
    /// anything else is treated as a subscription code and checked with CheckCodeAsync. Validation
    /// problems are reported as status messages and leave the state unchanged.
    /// </summary>
    public async Task AuthorizeAsync(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.Message,
                ProgressStatusType.Finished,
                [Application.Current.TryFindResource("EmptySubscriptionCode")?.ToString() ?? string.Empty],
                false,
                ErrorStatusType.None,
                false,
                "",
                "",
                "",
                "",
                true));
            return;
        }

        // Codes are masked before they are logged, while emails are logged as entered.
        var searchText = ValidationHelper.IsEmail(input) ? input : ServiceLocator.TextService.MaskCode(input);

        _logger.LogInformation($"Starting the authorization process. Input: {searchText}");

        if (ValidationHelper.IsEmail(input))
        {
            // The email is only kept in LastEnteredEmail here. Passing false to
            // SendCodeToEmailAsync keeps it out of the UserEmail setting.
            LastEnteredEmail = input;
            SetState(AuthState.WaitingForPinCode);
            await SendCodeToEmailAsync(input, false);
        }
        else
        {
            // The regex matches every non-digit, so only digits remain; for example, "12-34 ab"
            // becomes "1234". Input with no digits at all is rejected below.
            var numbersOnly = RemoveDigitsRegex().Replace(input, "");
            if (string.IsNullOrWhiteSpace(numbersOnly))
            {
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Finished,
                    [Application.Current.TryFindResource("EnterValidSubscriptionCode")?.ToString() ?? string.Empty],
                    false,
                    ErrorStatusType.None,
                    false,
                    "",
                    "",
                    "",
                    "",
                    true));
                return;
            }
            // More than 20 digits is rejected before any request is made.
            if (numbersOnly.Length > 20)
            {
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Finished,
                    [Application.Current.TryFindResource("VeryLongCode")?.ToString() ?? string.Empty],
                    false,
                    ErrorStatusType.None,
                    false,
                    "",
                    "",
                    "",
                    "",
                    true));
                return;
            }
            // The state moves to Logging and a progress status is shown while the check runs. The
            // original input, not the digits-only string, is what CheckCodeAsync sends.
            SetState(AuthState.Logging);

            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.Progress,
                ProgressStatusType.Default,
                [Application.Current.TryFindResource("CheckingCodeString")?.ToString() ?? string.Empty],
                true,
                ErrorStatusType.None,
                true,
                "",
                "",
                "",
                "",
                true));
            var newKey = await CheckCodeAsync(input);
            // Only the Result flag decides the new state, because CheckCodeAsync has already
            // reported any error details.
            if (newKey.Result)
            {
                SetState(AuthState.Logged);
            }
            else
            {
                SetState(AuthState.NotLogged);
            }
        }
    }

    /// <summary>
    /// Clears the stored code and moves to NotLogged, which also runs SignOut. When the state is
    /// already NotLogged, SetState returns early and only the stored code is cleared.
    /// </summary>
    public async Task SignOutAsync()
    {
        SetSavedCode("");
        SetState(AuthState.NotLogged);
    }

    /// <summary>
    /// Clears the stored code and moves to Skipped. Unlike NotLogged, this does not run SignOut, so
    /// AvailableCodes and the stored email are kept.
    /// </summary>
    public void SkipAuth()
    {
        SetSavedCode("");
        SetState(AuthState.Skipped);
    }

    /// <summary>
    /// Stores code as the selection through settings-change messages and sets the expiry to now
    /// plus timeRemaining seconds. Without timeRemaining the expiry is stored as 0. A matching
    /// AvailableCodes entry is updated in place.
    /// </summary>
    public void SetSavedCode(string code = "", long? timeRemaining = null)
    {
        var savedCode = AvailableCodes.FirstOrDefault(c => c.Code == code);
        // The activation timestamp is sent only for an entry that is already activated, and it is
        // sent before the code itself.
        if (savedCode?.IsActivated == true)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedCodeActivatedTimestamp", savedCode.Activated));
        }

        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedCode", code));

        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        long expires = 0;
        if (timeRemaining.HasValue)
        {
            expires = now + timeRemaining.Value;
        }

        // The expiry is sent as an unsigned value, the same type that UpdateAvailableCodes and
        // InitializeAsync read back.
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedCodeExpires", (ulong)expires));

        if (savedCode != null)
        {
            // An entry that is not yet activated gets the current time as its activation time. Its
            // expiry is set either way, to the Unix epoch when no time was given.
            if (!savedCode.IsActivated)
            {
                savedCode.Activated = (int)now;
            }

            savedCode.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expires);
        }

        // An empty code clears the selection without raising ActiveCodeChanged.
        if (!string.IsNullOrEmpty(code))
        {
            ActiveCodeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Checks an emailed PIN in two requests. The first exchanges email and PIN for a key; the
    /// second exchanges email and key for the account's code list, which is merged into
    /// AvailableCodes and written to the data file. Any failure returns false, while cancellation
    /// by the caller is rethrown.
    /// </summary>
    public async Task<bool> CheckPinCodeAsync(string pinCode, string email, bool isNewEmail, CancellationToken cancellationToken = default)
    {
        string keyResponseObj;
        try
        {
            var formData = new Dictionary<string, string>
            {
                { "email", email },
                { "code", pinCode },
                { "out", "xml" }
            };

            var newKeyPolicy = RetryTimeoutProvider.Simple;
            var newKeyTimeoutProvider = ProviderLocator.RetryTimeoutProvider;
            HttpResponseMessage? responseObj = null;
            // Each attempt gets its own request builder and timeout, and a success status ends the
            // loop. A failed status or an exception waits the retry delay and tries again, and a
            // failed last attempt returns false.
            for (int attempt = 0; attempt < newKeyPolicy.MaxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var requestBuilder = _requestBuilderFactory.Create();
                    var timeout = newKeyTimeoutProvider.GetTimeout(newKeyPolicy, attempt);
                    responseObj = await requestBuilder
                        .Create()
                        .SetTimeout(timeout)
                        .Post("/api/new_key.php")
                        .WithFormDataBody(formData)
                        .SendAsync(cancellationToken);
                    if (responseObj.IsSuccessStatusCode)
                        break;
                    _logger.LogInformation($"CheckPinCodeAsync new key attempt {attempt + 1}/{newKeyPolicy.MaxAttempts}: HTTP {(int)responseObj.StatusCode}");
                }
                catch (Exception retryEx) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogError($"CheckPinCodeAsync new key attempt {attempt + 1}/{newKeyPolicy.MaxAttempts} failed: {retryEx.Message}");
                }
                if (attempt < newKeyPolicy.MaxAttempts - 1)
                    await Task.Delay(newKeyTimeoutProvider.GetRetryDelay(newKeyPolicy, attempt), cancellationToken);
                else
                {
                    _logger.LogError("CheckPinCodeAsync new key: all retry attempts exhausted");
                    return false;
                }
            }
            // The response can be null here only when the policy allows no attempts, because every
            // loop that runs either breaks on a response or returns.
            if (responseObj == null)
            {
                _logger.LogError("CheckPinCodeAsync new key: no response received after all retry attempts");
                return false;
            }
            responseObj.EnsureSuccessStatusCode();

            keyResponseObj = (await ResponseParser.DeserializeToStringAsync(responseObj))!;
            if (keyResponseObj == null)
            {
                _logger.LogError("Response key is null (PIN code check).");
                return false;
            }
            // A NOTFOUND reply, in any letter case, means the PIN was wrong.
            if (IsInvalidPinResponse(keyResponseObj))
            {
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.InvalidPinCode);
                return false;
            }

            // The key text returned by the first call is sent unchanged, together with the email,
            // to fetch the codes.
            formData = new Dictionary<string, string>
            {
                { "email", email },
                { "key", keyResponseObj }
            };

            var policy = RetryTimeoutProvider.Auth;
            var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
            HttpResponseMessage? innerResponseObj = null;
            for (int attempt = 0; attempt < policy.MaxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var requestBuilder = _requestBuilderFactory.Create();
                    var timeout = timeoutProvider.GetTimeout(policy, attempt);
                    innerResponseObj = await requestBuilder
                        .Create()
                        .SetTimeout(timeout)
                        .Post("/api/get_codes.php?out=js&v2")
                        .WithFormDataBody(formData)
                        .SendAsync(cancellationToken);
                    if (innerResponseObj.IsSuccessStatusCode)
                        break;
                    _logger.LogInformation($"CheckPinCodeAsync get codes attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)innerResponseObj.StatusCode}");
                }
                catch (Exception retryEx) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogError($"CheckPinCodeAsync get codes attempt {attempt + 1}/{policy.MaxAttempts} failed: {retryEx.Message}");
                }
                if (attempt < policy.MaxAttempts - 1)
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt), cancellationToken);
                else
                {
                    _logger.LogError("CheckPinCodeAsync get codes: all retry attempts exhausted");
                    return false;
                }
            }
            if (innerResponseObj == null)
            {
                _logger.LogError("CheckPinCodeAsync get codes: no response received after all retry attempts");
                return false;
            }
            innerResponseObj.EnsureSuccessStatusCode();

            // For a new email the cached codes are dropped before the server list is added.
            // Otherwise the server entries are appended to what is already in the list.
            if (isNewEmail)
            {
                AvailableCodes.Clear();
            }
            
            // A null list leaves AvailableCodes as it was after the optional clear.
            var codeModelList = await ResponseParser.DeserializeAsync<List<ActivationCode>>(innerResponseObj);
            if (codeModelList != null)
            {
                foreach (var code in codeModelList)
                {
                    // Expiry is activation time plus duration, so Activated 1,000 and Duration
                    // 86,400 give 87,400. An entry that was never activated counts from now, and
                    // entries without a positive duration are added without these values.
                    if (code != null && code.Duration > 0)
                    {
                        var activatedUnix = code.Activated > 0 ? code.Activated : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        code.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(activatedUnix + code.Duration);
                        code.RemainingTimeSpan = code.ExpiresAt - DateTimeOffset.UtcNow;
                    }
                    AvailableCodes.Add(code);
                }
            }

            var currentCode = GetSelectedCode();
            // A selected code that is missing from the server list is kept, with a whole-day count
            // taken from the stored expiry, floored and clamped at 0.
            if (currentCode != null && !AvailableCodes.Exists(c => c.Code == currentCode))
            {
                var expDate = DateTimeOffset.FromUnixTimeSeconds((long)SettingsProvider.Instance.GetSetting<ulong>("SelectedCodeExpires"));
                var diff = expDate - DateTimeOffset.UtcNow;
                var daysRemaining = (int)Math.Floor(diff.TotalDays);
                if (daysRemaining < 0) daysRemaining = 0;

                AvailableCodes.Add(new ActivationCode
                {
                    Code = currentCode,
                    DaysRemaining = daysRemaining
                });
            }

            // Persists the merged list to the file that UpdateAvailableCodes reads.
            JsonFileHelper.WriteJson(AvailableCodes, Constants.AppDataVersionFolder, "data");
            
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter above lets the caller's cancellation propagate. Every other failure,
            // including a cancellation caused by a timeout, is logged and turns into false.
            _logger.LogError("Failed to check PIN code: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Asks the confirmation endpoint to mail a PIN to the address, optionally storing the address
    /// as UserEmail first. It takes no cancellation token and tells the caller nothing: success
    /// simply returns, and failures are only logged.
    /// </summary>
    public async Task SendCodeToEmailAsync(string email, bool needToSaveEmail = true)
    {
        try
        {
            if (needToSaveEmail)
            {
                var changeEmailMessage = new ChangeSettingsMessage("UserEmail", email);
                WeakReferenceMessenger.Default.Send(changeEmailMessage);
            }

            var formData = new Dictionary<string, string>
            {
                { "email", email }
            };

            var policy = RetryTimeoutProvider.Simple;
            var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
            for (int attempt = 0; attempt < policy.MaxAttempts; attempt++)
            {
                try
                {
                    using var requestBuilder = _requestBuilderFactory.Create();
                    var timeout = timeoutProvider.GetTimeout(policy, attempt);
                    var responseObj = await requestBuilder
                        .Create()
                        .SetTimeout(timeout)
                        .Post("/api/confirmation.php")
                        .WithFormDataBody(formData)
                        .SendAsync();
                    if (responseObj.IsSuccessStatusCode)
                        return;
                    _logger.LogInformation($"SendCodeToEmailAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)responseObj.StatusCode}");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"SendCodeToEmailAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
                }
                // Waits before the next attempt. After the last one the loop ends and the method
                // returns normally.
                if (attempt < policy.MaxAttempts - 1)
                {
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                }
                else
                    _logger.LogError("SendCodeToEmailAsync: all retry attempts exhausted");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to send a confirmation code: " + ex.Message);
        }
    }

    /// <summary>
    /// True only for NOTFOUND, compared case-insensitively. Any other reply is treated as a key.
    /// </summary>
    internal static bool IsInvalidPinResponse(string responseKey)
    {
        return responseKey.Equals("NOTFOUND", StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Does nothing when the state is unchanged. Otherwise it logs, stores the new state and runs
    /// SignOut for NotLogged before anyone is notified. It then sends AuthStateChangedMessage and
    /// raises AuthStateChanged, in that order.
    /// </summary>
    public void SetState(AuthState newState)
    {
        if (State == newState)
        {
            return;
        }
        
        ServiceLocator.Logger.LogInformation($"Set authentication state to: {newState}");
        State = newState;

        if (State == AuthState.NotLogged)
        {
            SignOut();
        }

        var message = new AuthStateChangedMessage(newState);
        WeakReferenceMessenger.Default.Send(message);
        AuthStateChanged?.Invoke(this, newState);
    }

    /// <summary>
    /// Checks a subscription code with the server, retrying per the Auth policy, and turns every
    /// outcome into an AuthResult plus a user-facing status message. Only an OK reply saves the
    /// code. HTTP errors, empty or unparsable bodies, recognized rejections and network exceptions
    /// each map to their own AuthErrorCode.
    /// </summary>
    public async Task<AuthResult> CheckCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        const string vpnCheckCodeEndpoint = "/api/vpn_check_code.php?count_sessions&out=js";
        var title = Application.Current.TryFindResource("VpnCheckCodeApiFailedTitleString")?.ToString() ?? string.Empty;
        try
        {
            var policy = RetryTimeoutProvider.Auth;
            var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
            HttpResponseMessage? responseObj = null;
            string bodyString = string.Empty;

            for (int attempt = 0; attempt < policy.MaxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Attempts after the first show the attempt count and wait the delay for the
                // previous attempt index, so the second attempt waits GetRetryDelay(policy, 0).
                if (attempt > 0)
                {
                    var statusWithAttempt = (Application.Current.TryFindResource("CheckingCodeString")?.ToString() ?? string.Empty)
                                            + " " + RequestRetryAttemptMessage.FormatAttempt(attempt + 1, policy.MaxAttempts);
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Progress,
                        ProgressStatusType.Default,
                        [statusWithAttempt],
                        true,
                        ErrorStatusType.None,
                        true,
                        "",
                        "",
                        "",
                        "",
                        false));
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt - 1), cancellationToken);
                }
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var formData = new Dictionary<string, string>
                    {
                        { "code", code }
                    };

                    using var requestBuilder = _requestBuilderFactory.Create();
                    var timeout = timeoutProvider.GetTimeout(policy, attempt);
                    responseObj = await requestBuilder
                        .Create()
                        .SetTimeout(timeout)
                        .Post("/api/vpn_check_code.php?count_sessions&out=js")
                        .WithFormDataBody(formData)
                        .SendAsync(cancellationToken);
                    // The body is read on every attempt, so the last attempt's text is available
                    // to the checks after the loop.
                    var readString = await ResponseParser.DeserializeToStringAsync(responseObj);
                    bodyString = readString ?? string.Empty;
                    // A failed status or an empty body is retried only while attempts remain. On
                    // the last attempt the loop breaks and the response is judged below.
                    if (!responseObj.IsSuccessStatusCode && attempt < policy.MaxAttempts - 1)
                    {
                        var hLog = TruncateForLog(bodyString, 160);
                        _logger.LogError($"CheckCodeAsync attempt {attempt + 1}: HTTP {(int)responseObj.StatusCode}. Body: {hLog}");
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(bodyString) && attempt < policy.MaxAttempts - 1)
                    {
                        _logger.LogError($"CheckCodeAsync attempt {attempt + 1}: empty body");
                        continue;
                    }
                    break;
                }
                catch (Exception exAttempt) when (!cancellationToken.IsCancellationRequested && attempt < policy.MaxAttempts - 1)
                {
                    // Exceptions are swallowed only on non-final attempts without cancellation. On
                    // the last attempt they reach the outer catch and are mapped to an error code.
                    _logger.LogError($"CheckCodeAsync attempt {attempt + 1} failed: {exAttempt.Message}");
                }
            }

            // The response is null only if no attempt ran. This exception then lands in the outer
            // catch as an Unknown error.
            if (responseObj == null)
            {
                throw new InvalidOperationException("All retry attempts produced no response");
            }

            if (!responseObj.IsSuccessStatusCode)
            {
                var status = (int)responseObj.StatusCode;
                var firstLine = string.Empty;
                var secondLine = string.Empty;

                // A 500 reply with GroupNumber 0 gets a dedicated first line and an empty second
                // line. Every other status shows the generic prefix with the status code and
                // reason, plus a line taken from the body.
                if (status == (int)HttpStatusCode.InternalServerError && SettingsProvider.Instance.GetSetting<int>("GroupNumber") == 0)
                {
                    firstLine = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixZGroupString")?.ToString() ?? "Server returned an error";
                }
                else
                {
                    var genericServerError = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned an error";
                    secondLine = BuildServerReplySecondLine(bodyString);
                    var reasonPhrase = responseObj.ReasonPhrase ?? string.Empty;
                    firstLine = $"{genericServerError} {status} {reasonPhrase}";
                }
                // An empty progress status is sent before the error message.
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Progress,
                    ProgressStatusType.Default,
                    [],
                    false,
                    ErrorStatusType.None,
                    true,
                    "",
                    "",
                    "",
                    "",
                    false));
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Default,
                    [title, firstLine, secondLine],
                    false,
                    ErrorStatusType.None,
                    true,
                    ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                    $"{status} {responseObj.ReasonPhrase ?? string.Empty}".Trim(),
                    "",
                    "",
                    true));
                // The code is masked and the body is cut to 160 characters before logging.
                var bodySnippet = TruncateForLog(bodyString, 160);
                var logMsg = $"HTTP {(int)responseObj.StatusCode} {responseObj.ReasonPhrase} while checking code '{ServiceLocator.TextService.MaskCode(code)}'. Body snippet: {bodySnippet}";
                _logger.LogError(logMsg);
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.ApiCheckCodeHttpError);
                return new AuthResult
                {
                    Result = false,
                    ErrorCode = AuthErrorCode.ApiCheckCodeHttpError,
                    ValidationError = $"HTTP {(int)responseObj.StatusCode}"
                };
            }
            
            // An empty body on the final attempt is reported as ApiResponseEmpty instead of being
            // parsed.
            if (string.IsNullOrWhiteSpace(bodyString))
            {
                var emptyLine = Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString() ?? "The server returned an empty reply";
                
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Default,
                    [title, emptyLine],
                    false,
                    ErrorStatusType.None,
                    true,
                    ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                    "",
                    "",
                    "",
                    true));
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.ApiResponseEmpty);
                return new AuthResult { Result = false, ValidationError = "Empty response", ErrorCode = AuthErrorCode.ApiResponseEmpty };
            }

            var codeCheckResponse = ResponseParser.Deserialize<CodeCheckResponse>(bodyString);
            // Only an OK result, in any letter case, saves the code with the server's remaining
            // time. The caller then sets the Logged state.
            if (codeCheckResponse?.Result?.Equals("OK", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                SetSavedCode(code, codeCheckResponse.TimeRemaining);
                return new AuthResult { Result = true, ErrorCode = AuthErrorCode.None };
            }
            
            var codeExpirationTitle = string.Empty;
            var codeExpiration = string.Empty;

            // The checks below run in order, and a later match overwrites the title. EXPIRED is
            // the only case that also fills the second line, and any matched title ends in
            // ApiInvalidCodeOrLicense.
            if (codeCheckResponse?.Result?.Equals("EXPIRED", StringComparison.OrdinalIgnoreCase) == true)
            {
                codeExpirationTitle = Application.Current.TryFindResource("CodeExpirationTitleString")?.ToString() ?? string.Empty;
                codeExpiration = Application.Current.TryFindResource("CodeExpirationString")?.ToString() ?? string.Empty;
            }

            // Membership uses the set's case-sensitive comparer. A missing result is looked up as
            // an empty string, which is not in the set.
            if (_wrongEmailOrCodeErrorMessages.Contains(codeCheckResponse?.Result ?? string.Empty))
            {
                codeExpirationTitle = Application.Current.TryFindResource("NotCorrectEnteredCodeOrEmailString")?.ToString() ?? string.Empty;
            }

            if (codeCheckResponse?.Result?.Equals(TooFast, StringComparison.OrdinalIgnoreCase) == true)
            {
                codeExpirationTitle = Application.Current.TryFindResource("TooFastTitleString")?.ToString() ?? string.Empty;
            }

            if (codeCheckResponse?.Result?.Equals(WrongEmail, StringComparison.OrdinalIgnoreCase) == true)
            {
                codeExpirationTitle = Application.Current.TryFindResource("WrongEmailTitleString")?.ToString() ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(codeExpirationTitle))
            {
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Finished,
                    [codeExpirationTitle, codeExpiration],
                    false,
                    ErrorStatusType.Error,
                    false,
                    "",
                    "",
                    "",
                    "",
                    true));
                return new AuthResult { Result = false, ValidationError = "Invalid code", ErrorCode = AuthErrorCode.ApiInvalidCodeOrLicense };
            }
            
            // Something else went wrong begin
            var badResponseFirstLine = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString() ?? "Cannot parse the server response";
            // Reached for an unparsable body or an unrecognized result value, and the reply line
            // is built from the raw body.
            var badResponseSecondLine = BuildServerReplySecondLine(bodyString);
            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.Message,
                ProgressStatusType.Default,
                [title, badResponseFirstLine, badResponseSecondLine],
                false,
                ErrorStatusType.None,
                true,
                ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                "",
                "",
                "",
                true));
            ErrorCodeChanged?.Invoke(this, AuthErrorCode.ApiResponseInvalid);
            var invalidSnippet = TruncateForLog(bodyString, 160);
            var invalidMsg = $"Invalid response while checking the subscription code. Body snippet: {invalidSnippet}";
            _logger.LogError(invalidMsg);
            return new AuthResult { Result = false, ValidationError = "Invalid response", ErrorCode = AuthErrorCode.ApiResponseInvalid };
            // Something else went wrong end
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Exceptions are handled from most to least specific. TLS, HTTP and socket errors
            // always show a status message, but timeouts and the generic case show one only while
            // the network is reported available. Logging and ErrorCodeChanged happen in every
            // branch.
            if (ex is AuthenticationException authEx)
            {
                var tlsTitle = Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString() ?? "TLS error: ";
                var message = tlsTitle + authEx.Message;
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Default,
                    [title, message],
                    false,
                    ErrorStatusType.None,
                    true,
                    ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                    "",
                    "",
                    "",
                    true));
                var msg = "TLS error while checking the subscription code: " + authEx.Message;
                _logger.LogError(msg);
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.TlsHandshakeFailed);
                return new AuthResult { Result = false, ErrorCode = AuthErrorCode.TlsHandshakeFailed, ValidationError = "TLS error" };
            }
            // Given the catch filter, a TaskCanceledException reaching this point was not caused
            // by the caller's token, so it is reported as a timeout.
            if (ex is TaskCanceledException tce)
            {
                if (ProviderLocator.NetworkProvider.NetworkStatus == NetworkStatus.Available)
                {
                    var message = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Message,
                        ProgressStatusType.Default,
                        [title, message],
                        false,
                        ErrorStatusType.None,
                        true,
                        ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                        "",
                        "",
                        "",
                        true));
                }
                var msg = "Timeout while checking the subscription code: " + tce.Message;
                _logger.LogError(msg);
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.ApiCheckCodeTimeout);
                return new AuthResult { Result = false, ErrorCode = AuthErrorCode.ApiCheckCodeTimeout, ValidationError = "Timeout" };
            }
            if (ex is TimeoutException te)
            {
                if (ProviderLocator.NetworkProvider.NetworkStatus == NetworkStatus.Available)
                {
                    var message = Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout";
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Message,
                        ProgressStatusType.Default,
                        [title, message],
                        false,
                        ErrorStatusType.None,
                        true,
                        ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                        "",
                        "",
                        "",
                        true));
                }
                var msg = "Timeout while checking the subscription code: " + te.Message;
                _logger.LogError(msg);
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.ApiCheckCodeTimeout);
                return new AuthResult { Result = false, ErrorCode = AuthErrorCode.ApiCheckCodeTimeout, ValidationError = "Timeout" };
            }
            if (ex is HttpRequestException httpEx)
            {
                // A socket error wrapped in an HttpRequestException gets the same handling as a
                // bare SocketException.
                if (httpEx.InnerException is SocketException innerSocket)
                {
                    return HandleSocketException(code, innerSocket, title, vpnCheckCodeEndpoint);
                }
                var genericConnectionPrefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Cannot connect to the API server: ";
                // The exception text is limited to 200 characters before it is shown.
                var message = genericConnectionPrefix + ServiceLocator.TextService.LimitLength(ServiceLocator.TextService.GetExceptionDisplayMessage(httpEx), 200);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Default,
                    [title, message],
                    false,
                    ErrorStatusType.None,
                    true,
                    ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                    "",
                    "",
                    "",
                    true));
                var msg = "Network error (HttpRequestException) while checking the subscription code: " + httpEx.Message;
                _logger.LogError(msg);
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.HttpRequestFailed);
                return new AuthResult { Result = false, ErrorCode = AuthErrorCode.HttpRequestFailed, ValidationError = "Network error" };
            }
            if (ex is SocketException socketEx)
            {
                return HandleSocketException(code, socketEx, title, vpnCheckCodeEndpoint);
            }
            // Fallback for any other exception, including the no-response case above.
            if (ProviderLocator.NetworkProvider.NetworkStatus == NetworkStatus.Available)
            {
                var message = Application.Current.TryFindResource("ErrorGettingTheReminderCodeString")?.ToString() ?? string.Empty;
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Message,
                    ProgressStatusType.Default,
                    [title, message],
                    false,
                    ErrorStatusType.None,
                    true,
                    ApiEndpointFriendlyNames.GetFriendlyName(vpnCheckCodeEndpoint),
                    "",
                    "",
                    "",
                    true));
            }
            var genericMsg = "Failed to check the subscription code: " + ex.Message;
            _logger.LogError(genericMsg);
            ErrorCodeChanged?.Invoke(this, AuthErrorCode.Unknown);
            return new AuthResult { Result = false, ErrorCode = AuthErrorCode.Unknown, ValidationError = "Unknown error" };
        }
    }

    /// <summary>
    /// Maps a socket error to a message and an error code. A reset connection and DNS failures
    /// (HostNotFound or TryAgain) use their localized text when the resource exists, otherwise the
    /// exception's display text; every other error uses the generic prefix plus that text. The
    /// chosen message is also returned as ValidationError.
    /// </summary>
    private AuthResult HandleSocketException(string code, SocketException ex, string title, string endpoint = "")
    {
        var dnsMessage = Application.Current.TryFindResource("DnsResolveErrorString")?.ToString();
        var resetMessage = Application.Current.TryFindResource("ConnectionResetErrorString")?.ToString();
        var genericConnectionPrefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString() ?? "Cannot connect to the API server: ";

        var message = ex.SocketErrorCode switch
        {
            SocketError.ConnectionReset => resetMessage ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            SocketError.HostNotFound or SocketError.TryAgain => dnsMessage ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex),
            _ => genericConnectionPrefix + ServiceLocator.TextService.GetExceptionDisplayMessage(ex)
        };

        var errorCode = ex.SocketErrorCode switch
        {
            SocketError.ConnectionReset => AuthErrorCode.ConnectionReset,
            SocketError.HostNotFound or SocketError.TryAgain => AuthErrorCode.DnsResolutionFailed,
            _ => AuthErrorCode.HttpRequestFailed
        };

        WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
            StatusType.Message,
            ProgressStatusType.Default,
            [title, message],
            false,
            ErrorStatusType.None,
            true,
            ApiEndpointFriendlyNames.GetFriendlyName(endpoint),
            "",
            "",
            "",
            true));

        var msg = $"Socket error ({ex.SocketErrorCode}) while checking the subscription code: {ex.Message}";
        _logger.LogError(msg);
        ErrorCodeChanged?.Invoke(this, errorCode);
        return new AuthResult { Result = false, ErrorCode = errorCode, ValidationError = message };
    }

    /// <summary>
    /// Called from SetState for NotLogged. It empties the code cache, clears the stored selection
    /// and email, and starts clearing the requested-countries repository in the background; that
    /// clear is not awaited and its failure is only logged.
    /// </summary>
    private void SignOut()
    {
        AvailableCodes.Clear();
        // Runs after the list is cleared, so this call updates no cached entry.
        SetSavedCode("");

        var changeEmailMessage = new ChangeSettingsMessage("UserEmail", string.Empty);
        WeakReferenceMessenger.Default.Send(changeEmailMessage);

        _ = Task.Run(async () =>
        {
            try
            {
                await ServiceLocator.RequestedCountriesRepository.ClearAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to clear requested countries on sign-out: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Builds the server reply line shown to the user.
    /// Prefers an HTML <c>&lt;title&gt;</c> value when present; otherwise the first non-empty body line.
    /// </summary>
    private string BuildServerReplySecondLine(string body)
    {
        // A blank body gives the localized empty-reply text, without the Server reply prefix.
        if (string.IsNullOrWhiteSpace(body))
            return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString()
                   ?? "The server returned an empty reply";

        try
        {
            // Lazy match up to the first closing tag, across lines. A non-empty title is returned
            // as is, up to 200 characters and without the prefix; an empty title falls through to
            // the line below.
            var htmlTitle = Regex.Match(body, @"<title\s*>\s*(.*?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (htmlTitle.Success)
            {
                var t = htmlTitle.Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(t))
                    return t.Length > 200 ? t[..200] : t;
            }
        }
        catch
        {
            // Ignore regex failures and fall back to first-line extraction.
        }

        // Otherwise the first non-empty line is cut to 100 characters and prefixed. For example,
        // "Error 42\nmore" gives "Server reply: Error 42" when the resource is missing.
        var line = body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? body.Trim();
        if (line.Length > 100)
            line = line[..100];

        return (Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply") + ": " + line;
    }

    /// <summary>
    /// Returns null or empty text unchanged and otherwise keeps the first max characters, so a
    /// 500-character body is logged as its first 160.
    /// </summary>
    private string TruncateForLog(string text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        
        if (text.Length <= max)
        {
            return text;
        }
        
        return text.Substring(0, max);
    }

    /// <summary>
    /// Generated regex matching any single non-digit character. AuthorizeAsync replaces every match
    /// with nothing.
    /// </summary>
    [GeneratedRegex(@"\D")]
    private static partial Regex RemoveDigitsRegex();
}

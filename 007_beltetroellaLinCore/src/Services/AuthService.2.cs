/*
 * Authorizes the user against a remote API, either with an activation code or through an email and
 * PIN flow, and keeps the known codes and the current auth state. The email path sends a
 * confirmation mail. CheckPinCodeAsync then trades the PIN for a key, uses the key to fetch the
 * account's codes, merges them into AvailableCodes and saves them to a JSON "data" file. The code
 * path runs CheckCodeAsync, which posts the code with retries and turns each HTTP, body or
 * exception outcome into an AuthResult, a status message and usually an ErrorCodeChanged event.
 * The selected code and its expiry are read from SettingsProvider but written by sending
 * ChangeSettingsMessage through WeakReferenceMessenger. SetState publishes every state change, and
 * entering the Code state signs the user out, so any path that ends in Code also clears the stored
 * codes and email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Services
{
    /// <summary>
    /// Keeps only AvailableCodes, State and a few flags in memory. The selected code, its expiry
    /// and the user's email are kept in settings, and the code list is also kept in the JSON data
    /// file.
    /// </summary>
    public class AuthService : IAuthService
    {
        #region Private fields

        /// <summary>
        /// Both dependencies are taken from ServiceLocator when the instance is built, not on each
        /// call.
        /// </summary>
        private readonly IHttpRequestBuilderFactory _requestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;
        private readonly ILogger _logger = ServiceLocator.Logger;

        /// <summary>
        /// Server results that mean the code or email was wrong. The Contains lookup uses the
        /// HashSet's default case-sensitive comparer, while the other result checks in
        /// CheckCodeAsync ignore case.
        /// </summary>
        private readonly HashSet<string> _wrongEmailOrCodeErrorMessages =
        [
            "WRONG_CODE",
            "NOCODE",
            "NOTFOUND"
        ];

        /// <summary>
        /// Compared against the check result with OrdinalIgnoreCase, so "wrong_email" also matches.
        /// </summary>
        private const string WrongEmail = "WRONG_EMAIL";
        private const string TooFast = "TOOFAST";

        #endregion

        #region Public properties

        /// <summary>
        /// Shared list: UpdateAvailableCodes and CheckPinCodeAsync fill it, SignOut clears it, and
        /// SetSavedCode searches it by Code to update the activation time and expiry of the
        /// matching entry.
        /// </summary>
        public List<ActivationCode> AvailableCodes { get; } = [];

        /// <summary>
        /// Set by AuthorizeAsync when the input is an email. It is not stored in settings here, so
        /// it lasts only as long as this instance.
        /// </summary>
        public string LastEnteredEmail { get; set; } = string.Empty;
        /// <summary>
        /// Null until the first SetState call. That first call therefore always passes the equality
        /// check, even when the new state is Code.
        /// </summary>
        public AuthState? State { get; private set; }
        /// <summary>
        /// True only while InitializeAsync restores a saved code through SetSavedCode, and reset in
        /// a finally block afterwards.
        /// </summary>
        public bool IsInitialStartupLoad { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised by SetState after AuthStateChangedMessage has been sent, and only when the state
        /// actually changes.
        /// </summary>
        public event EventHandler<AuthState>? AuthStateChanged;
        /// <summary>
        /// Raised for CheckCodeAsync transport and response failures and for a NOTFOUND PIN result,
        /// but not for validation results such as EXPIRED or TOOFAST.
        /// </summary>
        public event EventHandler<AuthErrorCode>? ErrorCodeChanged;
        /// <summary>
        /// Raised by SetSavedCode only when a non-empty code is stored, so clearing the code never
        /// raises it.
        /// </summary>
        public event EventHandler? ActiveCodeChanged;

        #endregion

        #region Public methods

        /// <summary>
        /// Treats an empty stored value as no selection. After SetSavedCode() stores "", this
        /// method returns null.
        /// </summary>
        public string? GetSelectedCode()
        {
            var savedCode = SettingsProvider.Instance.GetSetting<string>(
                nameof(SettingKeys.SelectedCode));

            return !string.IsNullOrEmpty(savedCode)
                ? savedCode
                : null;
        }

        /// <summary>
        /// Rebuilds AvailableCodes from the selected code in settings and then from the JSON data
        /// file. Without force, it returns early as soon as the list already has entries.
        /// </summary>
        public void UpdateAvailableCodes(bool force = false)
        {
            if (!force && AvailableCodes.Any())
                return;

            // The list is emptied before the early returns below. A forced call with no email
            // therefore leaves at most the selected code.
            AvailableCodes.Clear();
            var savedCode = GetSelectedCode();
            if (!string.IsNullOrEmpty(savedCode))
            {
                // The expiry is stored as Unix seconds in a ulong. A stored 0, written when
                // SetSavedCode has no timeRemaining, gives the Unix epoch, so the code counts as
                // expired.
                var expires = DateTimeOffset.FromUnixTimeSeconds(
                    (long)SettingsProvider.Instance.GetSetting<ulong>(
                        nameof(SettingKeys.SelectedCodeExpires)));

                var now = DateTimeOffset.UtcNow;
                var remainingTimeSpan = expires - now;
                // Days are floored: an expiry 2.5 days ahead gives 2, and one 0.3 days past gives
                // -1, which the next line clamps to 0.
                var daysRemaining = (int)Math.Floor(remainingTimeSpan.TotalDays);
                if (daysRemaining < 0) daysRemaining = 0;

                var activatedTimestamp = SettingsProvider.Instance.GetSetting<int>(
                    nameof(SettingKeys.SelectedCodeActivatedTimestamp));
                var activationCode = new ActivationCode
                {
                    Code = savedCode,
                    DaysRemaining = daysRemaining,
                    IsActivated = activatedTimestamp > 0 || expires > now,
                    RemainingTimeSpan = remainingTimeSpan.TotalSeconds > 0
                        ? remainingTimeSpan
                        : TimeSpan.Zero,
                    ExpiresAt = expires
                };

                // Activated is left at its default when no timestamp was stored.
                if (activatedTimestamp > 0)
                    activationCode.Activated = activatedTimestamp;

                AvailableCodes.Add(activationCode);
            }

            // Get saved codes only if email is set
            var email = SettingsProvider.Instance.GetSetting<string>(
                nameof(SettingKeys.UserEmail));

            // With no email stored, only the selected code from settings ends up in the list.
            if (string.IsNullOrWhiteSpace(email))
                return;

            // Reads the cached list that CheckPinCodeAsync and forced updates write to the "data"
            // file in the app data version folder.
            var savedCodes = JsonFileHelper.ReadJson<List<ActivationCode>?>(
                Constants.AppDataVersionFolder, "data");

            if (savedCodes is null)
                return;

            // Entries whose Code is already in the list are skipped, so the selected-code entry
            // built above takes priority over the cached copy.
            foreach (var code in savedCodes.Where(code =>
                !AvailableCodes.Exists(c => c.Code == code.Code)))
                AvailableCodes.Add(code);

            // The file is written back only on a forced rebuild, which saves the merged list
            // including the selected code.
            if (force)
                JsonFileHelper.WriteJson(AvailableCodes, Constants.AppDataVersionFolder, "data");
        }

        /// <summary>
        /// Picks the start-up state from saved settings. A selected code that is still unexpired
        /// gives Home. Without a selected code but with an email, the first cached code with Days
        /// above zero gives Home. Anything else gives Code. The method contains no awaits and runs
        /// synchronously.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                string? activeCode = null;
                long savedTimeRemaining = 0;
                // Code is the fallback when there is no saved selection and no email.
                AuthState authState = AuthState.Code;

                var savedCode = GetSelectedCode();
                if (!string.IsNullOrWhiteSpace(savedCode))
                {
                    activeCode = savedCode;
                    var savedExpires = SettingsProvider.Instance.GetSetting<ulong>(
                        nameof(SettingKeys.SelectedCodeExpires));
                    // Seconds left, from the stored Unix expiry: an expiry 1000 seconds after now
                    // gives 1000 and Home, and a passed expiry gives a negative value and Code.
                    savedTimeRemaining = (long)savedExpires - DateTimeOffset.Now.ToUnixTimeSeconds();
                    authState = savedTimeRemaining > 0 ? AuthState.Home : AuthState.Code;
                }
                else if (!string.IsNullOrWhiteSpace(
                             SettingsProvider.Instance.GetSetting<string>(
                                 nameof(SettingKeys.UserEmail))))
                {
                    // Non-forced, so an already filled list is reused as it is.
                    UpdateAvailableCodes();
                    // Filters on Days, but the remaining time below comes from DaysRemaining.
                    var validCode = AvailableCodes.FirstOrDefault(c => c is {Days: > 0});
                    authState = validCode is null ? AuthState.Code : AuthState.Home;
                    activeCode = validCode?.Code ?? string.Empty;
                    if (validCode?.DaysRemaining > 0)
                        savedTimeRemaining = validCode.DaysRemaining * 3600L * 24;
                }

                // Called before the code is restored. If the result is Code, SetState runs
                // SignOut, which clears the selected code, the list and the stored email.
                SetState(authState);

                // Only an unexpired code is saved again, which moves its stored expiry to now plus
                // the remaining seconds.
                if (!string.IsNullOrEmpty(activeCode) && savedTimeRemaining > 0)
                {
                    IsInitialStartupLoad = true;
                    try
                    {
                        // The finally below resets the flag even if SetSavedCode throws; the outer
                        // catch then handles the exception.
                        SetSavedCode(activeCode, savedTimeRemaining);
                    }
                    finally
                    {
                        IsInitialStartupLoad = false;
                    }
                }
            }
            catch
            {
                // Any failure during start-up clears the selected code and falls back to the Code
                // state.
                SetSavedCode();
                SetState(AuthState.Code);
            }
        }

        /// <summary>
        /// Sorts the input. An email starts the PIN flow, and anything else is checked as an
        /// activation code. Blank input returns before any state change or log entry.
        /// </summary>
        public async Task AuthorizeAsync(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;

            _logger!.LogInformation("Starting the authorization process.");

            if (ValidationHelper.IsEmail(input))
            {
                LastEnteredEmail = input;
                // The state is set before the mail request, so the confirmation-code screen
                // appears even if sending fails, because SendCodeToEmailAsync only logs failures.
                SetState(AuthState.ConfirmationCode);
                // false keeps the email out of settings at this step.
                await SendCodeToEmailAsync(input, false);
            }
            else
            {
                // None is a neutral state while the check is in progress; every outcome below
                // moves to Home or Code.
                SetState(AuthState.None);

                // Shows a "checking code" status. The final true argument matches the one on the
                // first-attempt message in CheckCodeAsync, while the retry messages there pass
                // false.
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Connect,
                    ProgressStatusType.None,
                    [Application.Current.TryFindResource("CheckingCodeString")?.ToString() ?? string.Empty
                    ], true, ErrorStatusType.None, true, "", "", "", "", true));

                // In every path shown, CheckCodeAsync returns a non-null AuthResult whose Result
                // is true only for an "OK" server reply.
                var checkResult = await CheckCodeAsync(input);
                if (checkResult!.Result)
                    SetState(AuthState.Home);
                else
                    SetState(AuthState.Code);
            }
        }

        /// <summary>
        /// Clears the selected code first. If State is already Code, SetState returns early and
        /// SignOut does not run, so the list and the email stay in place.
        /// </summary>
        public async Task SignOutAsync()
        {
            SetSavedCode();
            SetState(AuthState.Code);
        }

        /// <summary>
        /// Two chained requests. The PIN and email are traded for a key at new_key.php, and the key
        /// is sent to get_codes.php to fetch the account's codes. Returns true only after the
        /// fetched list has been merged and written to the data file; exhausted retries, a null
        /// key, NOTFOUND or any exception give false.
        /// </summary>
        public async Task<bool> CheckPinCodeAsync(string pinCode, string email, bool isNewEmail)
        {
            try
            {
                var formData = new Dictionary<string, string>
                {
                    { "email", email },
                    { "code", pinCode },
                    { "out", "xml" }
                };

                // The Simple policy sets the attempt count, and the provider gives the timeout and
                // delay for each attempt.
                var simplePolicy = RetryTimeoutProvider.Simple;
                var simpleTimeoutProvider = ProviderLocator.RetryTimeoutProvider;
                HttpResponseMessage? newKeyResponse = null;
                // Each attempt either breaks on a success status or logs the HTTP code or
                // exception. It then waits GetRetryDelay(policy, attempt) before the next try, or
                // returns false after the last one.
                for (var attempt = 0; attempt < simplePolicy.MaxAttempts; attempt++)
                {
                    try
                    {
                        // A new builder is made and disposed for each attempt.
                        using var builder = _requestBuilderFactory!.Create();
                        var newKeyTimeout = simpleTimeoutProvider.GetTimeout(simplePolicy, attempt);
                        newKeyResponse = await builder
                            .Create()
                            .SetTimeout(newKeyTimeout)
                            .Post("/api/new_key.php")
                            .WithFormDataBody(formData)
                            .SendAsync();

                        if (newKeyResponse.IsSuccessStatusCode) break;

                        // HTTP-level error (5xx, 4xx) — retry if attempts remain
                        _logger!.LogInformation(
                            $"CheckPinCodeAsync new key attempt {attempt + 1}/{simplePolicy.MaxAttempts}: " +
                            $"HTTP {(int)newKeyResponse.StatusCode}");
                    }
                    catch (Exception ex)
                    {
                        _logger!.LogError(
                            $"CheckPinCodeAsync new key attempt {attempt + 1}/{simplePolicy.MaxAttempts} failed: {ex.Message}");
                    }

                    // No delay follows the last attempt; the method gives up at once.
                    if (attempt < simplePolicy.MaxAttempts - 1)
                        await Task.Delay(simpleTimeoutProvider.GetRetryDelay(simplePolicy, attempt));
                    else
                    {
                        _logger!.LogError("CheckPinCodeAsync new key: all retry attempts exhausted");
                        return false;
                    }
                }

                // The loop is left through break only after a success status, so this call is a
                // last guard before the body is read.
                newKeyResponse!.EnsureSuccessStatusCode();
                // The body of new_key.php is used as a plain string: either the key or NOTFOUND.
                var pinCodeResult = await ResponseParser.DeserializeToStringAsync(newKeyResponse);

                if (pinCodeResult is null)
                {
                    _logger!.LogError("Response key is null (PIN code check).");
                    return false;
                }
                
                // NOTFOUND is matched ignoring case and raises UserIsNotFound. Any other string is
                // treated as the key.
                if (pinCodeResult.Equals("NOTFOUND", StringComparison.InvariantCultureIgnoreCase))
                {
                    ErrorCodeChanged?.Invoke(this, AuthErrorCode.UserIsNotFound);
                    return false;
                }

                // The second request sends the key in place of the PIN.
                formData = new Dictionary<string, string>
                {
                    { "email", email },
                    { "key", pinCodeResult }
                };
                // Uses the Auth retry policy, not Simple, so the attempt count and timeouts can
                // differ from the first request.
                var authPolicy = RetryTimeoutProvider.Auth;
                var authTimeoutProvider = ProviderLocator.RetryTimeoutProvider;
                HttpResponseMessage? getCodesResponse = null;
                for (var attempt = 0; attempt < authPolicy.MaxAttempts; attempt++)
                {
                    try
                    {
                        using var builder = _requestBuilderFactory!.Create();
                        var getCodesTimeout = authTimeoutProvider.GetTimeout(authPolicy, attempt);
                        getCodesResponse = await builder
                            .Create().SetTimeout(getCodesTimeout)
                            .Post("/api/get_codes.php?out=js&v2")
                            .WithFormDataBody(formData)
                            .SendAsync();

                        if (getCodesResponse.IsSuccessStatusCode) break;

                        _logger!.LogInformation(
                            $"CheckPinCodeAsync get codes attempt {attempt + 1}/{authPolicy.MaxAttempts}: " +
                            $"HTTP {(int)getCodesResponse.StatusCode}");
                    }
                    catch (Exception ex)
                    {
                        _logger!.LogError(
                            $"CheckPinCodeAsync get codes attempt {attempt + 1}/{authPolicy.MaxAttempts} failed: {ex.Message}");
                    }

                    if (attempt < authPolicy.MaxAttempts - 1)
                        await Task.Delay(authTimeoutProvider.GetRetryDelay(authPolicy, attempt));
                    else
                    {
                        _logger!.LogError("CheckPinCodeAsync get codes: all retry attempts exhausted");
                        return false;
                    }
                }

                getCodesResponse!.EnsureSuccessStatusCode();

                // For a new email the old codes are dropped. Otherwise the fetched codes are
                // appended to the existing entries.
                if (isNewEmail)
                    AvailableCodes.Clear();

                var response =
                    await ResponseParser.DeserializeAsync<List<ActivationCode>?>(getCodesResponse);

                // Fill RemainingTimeSpan for each code
                if (response is not null)
                {
                    foreach (var code in response)
                    {
                        // Entries without a Duration keep the expiry they were sent with.
                        if (code is not null && code.Duration > 0)
                        {
                            // A code not yet activated is timed from now. With Activated 0 and
                            // Duration 86400, ExpiresAt is one day from now.
                            var activated = code.Activated > 0 ? code.Activated : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            code.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(activated + code.Duration);
                            code.RemainingTimeSpan = code.ExpiresAt - DateTimeOffset.UtcNow;
                        }

                        // Each entry is added, whether or not its expiry was computed.
                        AvailableCodes.Add(code!);
                    }
                }

                // Preserve the current code if server stops returning it
                var currentCode = GetSelectedCode();
                // Keeps the selected code in the list even when the server no longer returns it,
                // rebuilt from the expiry cached in settings.
                if (currentCode is not null &&
                    !AvailableCodes.Exists(c => c.Code == currentCode))
                {
                    var expiresTs = DateTimeOffset.FromUnixTimeSeconds(
                        (long)SettingsProvider.Instance.GetSetting<ulong>(
                            nameof(SettingKeys.SelectedCodeExpires)));
                    // Floored and clamped the same way as in UpdateAvailableCodes: 1.9 days left
                    // gives 1, and a past expiry gives 0.
                    var cachedDays = (int)Math.Floor((expiresTs - DateTimeOffset.UtcNow).TotalDays);
                    if (cachedDays < 0) cachedDays = 0;
                    AvailableCodes.Add(new ActivationCode
                    {
                        Code = currentCode,
                        DaysRemaining = cachedDays
                    });
                }

                // Saves the whole merged list, which UpdateAvailableCodes and InitializeAsync
                // later read back.
                JsonFileHelper.WriteJson(
                    AvailableCodes, Constants.AppDataVersionFolder, "data");

                return true;
            }
            catch (Exception ex)
            {
                // Parsing and other failures are logged and reported as false, with no event
                // raised.
                _logger!.LogError($"Failed to check PIN code: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Asks the API to mail a confirmation code, retrying with the Simple policy. Failures are
        /// only logged, so the caller gets no sign that the mail was not sent.
        /// </summary>
        public async Task SendCodeToEmailAsync(string email, bool needToSaveEmail = true)
        {
            try
            {
                // The email is saved through a settings message only when requested;
                // AuthorizeAsync passes false.
                if (needToSaveEmail)
                    WeakReferenceMessenger.Default.Send(
                        new ChangeSettingsMessage(
                            nameof(SettingKeys.UserEmail), email));

                var formData = new Dictionary<string, string> { { "email", email } };

                var policy = RetryTimeoutProvider.Simple;
                var timeoutProvider = ProviderLocator.RetryTimeoutProvider;

                // Same retry pattern as in CheckPinCodeAsync, but an exhausted loop only logs and
                // the method ends normally.
                for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
                {
                    try
                    {
                        using var builder = _requestBuilderFactory!.Create();
                        var timeout = timeoutProvider.GetTimeout(policy, attempt);
                        var response = await builder
                            .Create().SetTimeout(timeout)
                            .Post("/api/confirmation.php")
                            .WithFormDataBody(formData)
                            .SendAsync();

                        if (response.IsSuccessStatusCode) break;

                        _logger!.LogInformation(
                            $"SendCodeToEmailAsync attempt {attempt + 1}/{policy.MaxAttempts}: " +
                            $"HTTP {(int)response.StatusCode}");
                    }
                    catch (Exception ex)
                    {
                        _logger!.LogError(
                            $"SendCodeToEmailAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
                    }

                    if (attempt < policy.MaxAttempts - 1)
                        await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                    else
                        _logger!.LogError("SendCodeToEmailAsync: all retry attempts exhausted");
                }
            }
            catch (Exception ex)
            {
                _logger!.LogError($"Failed to send a confirmation code to \"{email}\": {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Otherwise it logs, stores the new state, signs
        /// out on Code, and then notifies first the messenger and then the AuthStateChanged event.
        /// </summary>
        public void SetState(AuthState newState)
        {
            if (State == newState) return;

            ServiceLocator.Logger.LogInformation($"Set authentication state to: {newState}");

            State = newState;
            // SignOut runs before any listener hears of the change, so listeners find the code
            // list and email already cleared.
            if (State == AuthState.Code)
                SignOut();

            WeakReferenceMessenger.Default.Send(new AuthStateChangedMessage(newState));
            AuthStateChanged?.Invoke(this, newState);
        }

        /// <summary>
        /// Clears the selected code and stores an expiry of 0 before moving to Skipped. Skipped is
        /// not Code, so the code list and email are kept.
        /// </summary>
        public void SkipAuth()
        {
            SetSavedCode("", null);
            SetState(AuthState.Skipped);
        }

        /// <summary>
        /// Stores the given code as the selected one, with an expiry of now plus timeRemaining
        /// seconds. It also updates the matching AvailableCodes entry. Called with no arguments, it
        /// clears the selection and stores expiry 0.
        /// </summary>
        public void SetSavedCode(string code = "", long? timeRemaining = null)
        {
            // Matched by Code. An empty code usually finds no entry, so only the settings are
            // written.
            var activatedCode = AvailableCodes?.FirstOrDefault(c => c.Code == code);

            // The activation timestamp is saved only for an entry already marked as activated, and
            // it is saved before the code itself.
            if (activatedCode?.IsActivated == true)
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
                    nameof(SettingKeys.SelectedCodeActivatedTimestamp), activatedCode.Activated));
            
            WeakReferenceMessenger.Default.Send(
                new ChangeSettingsMessage(nameof(SettingKeys.SelectedCode), code));

            // Local time converted to Unix seconds gives the same value as UTC, so the expiry math
            // does not depend on the time zone.
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();
            long sumSeconds = 0;
            if (timeRemaining.HasValue)
                sumSeconds = now + timeRemaining.Value;

            WeakReferenceMessenger.Default.Send(
                new ChangeSettingsMessage(nameof(SettingKeys.SelectedCodeExpires),
                    (ulong)sumSeconds));

            if (activatedCode is not null)
            {
                // An entry not yet activated is marked as activated now, and the Unix seconds are
                // cast to int.
                if (!activatedCode.IsActivated)
                    activatedCode.Activated = (int) now;

                // The in-memory expiry follows the stored one, including the epoch when sumSeconds
                // is 0.
                activatedCode.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(sumSeconds);
            }

            if (!string.IsNullOrEmpty(code))
                ActiveCodeChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Posts the code to the check endpoint with the Auth retry policy. It then turns the last
        /// response or exception into a status message, a log entry, and an ErrorCodeChanged event
        /// for transport and parsing failures. An "OK" result saves the code and is the only
        /// success.
        /// </summary>
        private async Task<AuthResult?> CheckCodeAsync(string code)
        {
            // Used to look up the endpoint's friendly name in status messages. The request below
            // writes the same path out directly.
            const string endpoint = "/api/vpn_check_code.php?count_sessions&out=js";
            // Resource-based title shown first in every error status from this method.
            var title = Application.Current.TryFindResource("VpnCheckCodeApiFailedTitleString")?.ToString() ?? string.Empty;
            try
            {
                var policy = RetryTimeoutProvider.Auth;
                var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
                HttpResponseMessage? responseObj = null;
                var bodyString = string.Empty;
                for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
                {
                    // Retries show the attempt number, for example attempt 2 of 3. The delay uses
                    // index attempt - 1, so the first retry waits GetRetryDelay(policy, 0).
                    if (attempt > 0)
                    {
                        WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                            StatusType.Connect,
                            ProgressStatusType.None,
                            [(Application.Current.TryFindResource("CheckingCodeString")?.ToString() ?? string.Empty) + " " +
                                RequestRetryAttemptMessage.FormatAttempt(attempt + 1, policy.MaxAttempts)
                            ], true, ErrorStatusType.None, true, "", "", "", "", false));
                        await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt - 1));
                    }

                    try
                    {
                        var formData = new Dictionary<string, string> { { "code", code } };

                        using var requestBuilder = _requestBuilderFactory!.Create();

                        var timeout = timeoutProvider.GetTimeout(policy, attempt);
                        responseObj = await requestBuilder
                            .Create().SetTimeout(timeout)
                            .Post("/api/vpn_check_code.php?count_sessions&out=js")
                            .WithFormDataBody(formData)
                            .SendAsync();

                        // The body is read whatever the status code, so error pages can be logged
                        // and summed up for the user.
                        var body = await ResponseParser.DeserializeToStringAsync(responseObj);
                        bodyString = body ?? string.Empty;
                    }
                    catch (Exception ex) when (attempt < policy.MaxAttempts - 1)
                    {
                        _logger!.LogError($"CheckCodeAsync attempt {attempt + 1} failed: {ex.Message}");
                        continue;
                    }

                    // HTTP-level error (5xx, 408, etc.) — retry if attempts remain
                    if (!responseObj.IsSuccessStatusCode && attempt < policy.MaxAttempts - 1)
                    {
                        // Log full body snippet for diagnostics side only (never for user)
                        var snippet = TruncateForLog(bodyString, 160);
                        _logger!.LogError($"CheckCodeAsync attempt {attempt + 1}: HTTP {(int)responseObj.StatusCode}. Body: {snippet}");
                        continue;
                    }

                    // Empty body — might be a temporary server hiccup, retry
                    if (string.IsNullOrWhiteSpace(bodyString) && attempt < policy.MaxAttempts - 1)
                    {
                        _logger!.LogError($"CheckCodeAsync attempt {attempt + 1}: empty body");
                        continue;
                    }

                    // Reached on a usable response or on the last attempt, whatever its outcome.
                    break; // Success or final attempt
                }

                // Guard in case the loop ends without ever storing a response.
                if (responseObj is null)
                    throw new InvalidOperationException("All retry attempts produced no response");

                if (!responseObj.IsSuccessStatusCode)
                {
                    // Build user-facing status from the server reply
                    var statusCode = (int)responseObj.StatusCode;
                    var serverReply = string.Empty;
                    string secondLine;
                    // A 500 while GroupNumber is 0 gets its own message, with no status code,
                    // reason or server reply.
                    if (statusCode == 500 && SettingsProvider.Instance.GetSetting<int>(nameof(SettingKeys.GroupNumber)) == 0)
                    {
                        secondLine = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixZGroupString")?.ToString() ?? "Server returned an error";
                    }
                    else
                    {
                        var serverError = Application.Current.TryFindResource("HttpServerReturnedErrorPrefixString")?.ToString() ?? "Server returned an error";
                        // Uses the HTML title or first line of the body as the third line shown to
                        // the user.
                        serverReply = BuildServerReplySecondLine(bodyString);
                        var reason = responseObj.ReasonPhrase ?? string.Empty;
                        secondLine = $"{serverError} {statusCode} {reason}";
                    }

                    // A Connect status with no lines is sent first, followed by the Disconnect
                    // status with the error details.
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Connect, ProgressStatusType.None, [], false,
                        ErrorStatusType.None, true, "", "", "", "", false));

                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Disconnect, ProgressStatusType.None,
                        [
                            title,
                            secondLine,
                            serverReply
                        ], false, ErrorStatusType.None, true,
                        ApiEndpointFriendlyNames.GetFriendlyName(endpoint),
                        $"{statusCode} {responseObj.ReasonPhrase ?? string.Empty}".Trim(), "", "", true));

                    // Diagnostic log
                    var bodySnippet = TruncateForLog(bodyString, 160);
                    var logMsg = $"HTTP {(int)responseObj.StatusCode} {responseObj.ReasonPhrase} while checking code. Body snippet: {bodySnippet}";
                    _logger!.LogError(logMsg);

                    // HTTP failures are reported as HttpProtocolError, whatever the status code.
                    ErrorCodeChanged?.Invoke(this, AuthErrorCode.HttpProtocolError);
                    return new AuthResult
                    {
                        Result = false,
                        ErrorCode = AuthErrorCode.HttpProtocolError,
                        ValidationError = $"HTTP {(int)responseObj.StatusCode}"
                    };
                }

                // Successful HTTP but body empty (e.g., proxy returned 200 with empty)
                if (string.IsNullOrWhiteSpace(bodyString))
                {
                    var msg = Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString()
                              ?? "The server returned an empty reply";
                    // This status has no status text, unlike the HTTP error above, because the
                    // response itself was a success.
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Disconnect, ProgressStatusType.None, [ title, msg ], false,
                        ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));
                    ErrorCodeChanged?.Invoke(this, AuthErrorCode.EmptyServerResponse);
                    return new AuthResult
                    {
                        Result = false,
                        ValidationError = "Empty response",
                        ErrorCode = AuthErrorCode.EmptyServerResponse
                    };
                }

                // Parsed only after the empty-body check. A null result or an unknown Result value
                // ends in the invalid-response branch.
                var result = ResponseParser.Deserialize<CodeCheckResponse>(bodyString);
                if (result?.Result?.Equals("OK", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    // TimeRemaining is stored as the number of seconds from now until the code
                    // expires.
                    SetSavedCode(code, result.TimeRemaining);
                    return new AuthResult { Result = true, ErrorCode = AuthErrorCode.None };
                }

                var validationErrorTitle = string.Empty;
                var validationErrorMessage = string.Empty;
                // Only EXPIRED sets a message body; the other known results set only a title.
                if (result?.Result?.Equals("EXPIRED", StringComparison.OrdinalIgnoreCase) == true)
                {
                    validationErrorTitle = Application.Current.TryFindResource("CodeExpirationTitleString")?.ToString() ??
                                           string.Empty;
                    validationErrorMessage = Application.Current.TryFindResource("CodeExpirationString")?.ToString() ??
                                             string.Empty;
                }

                if (_wrongEmailOrCodeErrorMessages.Contains(result?.Result ?? string.Empty))
                    validationErrorTitle = Application.Current
                                               .TryFindResource("NotCorrectEnteredCodeOrEmailString")?.ToString() ??
                                           string.Empty;

                // These checks run after the set lookup. If a value matched more than one check,
                // the last title set would be shown.
                if (result?.Result?.Equals(TooFast, StringComparison.OrdinalIgnoreCase) == true)
                    validationErrorTitle = Application.Current.TryFindResource("TooFastTitleString")?.ToString() ?? string.Empty;

                if (result?.Result?.Equals(WrongEmail, StringComparison.OrdinalIgnoreCase) == true)
                    validationErrorTitle = Application.Current.TryFindResource("WrongEmailTitleString")?.ToString() ?? string.Empty;

                // Known validation results end with ResponseWith and a Validation warning status,
                // but ErrorCodeChanged is not raised.
                if (!string.IsNullOrWhiteSpace(validationErrorTitle))
                {
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Disconnect, ProgressStatusType.Warning, [ validationErrorTitle, validationErrorMessage ],
                        false, ErrorStatusType.Validation, false, "", "", "", "", true));
                    return new AuthResult
                    {
                        Result = false,
                        ValidationError = "Invalid code",
                        ErrorCode = AuthErrorCode.ResponseWith
                    };
                }

                // NOTE: Not AuthErrorCode.InternalError because the response is successful but unexpected content
                var cantParseMsg = Application.Current.TryFindResource("CantParseServerResponsePrefixString")?.ToString()
                                   ?? "Cannot parse the server response";
                // The body summary helps show what came back when the reply could not be
                // understood.
                var secondLine2 = BuildServerReplySecondLine(bodyString);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Disconnect, ProgressStatusType.None,
                    [
                        title,
                        cantParseMsg,
                        secondLine2
                    ], false, ErrorStatusType.None, true,
                    ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));
                ErrorCodeChanged?.Invoke(this, AuthErrorCode.InvalidServerResponse);
                var logMsg2 = "Invalid response while checking code. Body snippet: " + TruncateForLog(bodyString, 160);
                _logger!.LogError(logMsg2);
                return new AuthResult
                {
                    Result = false,
                    ValidationError = "Invalid response",
                    ErrorCode = AuthErrorCode.InvalidServerResponse
                };
            }
            catch (AuthenticationException ex)
            {
                // TLS failures are shown with the exception message added to a resource-based
                // prefix.
                var logged = (Application.Current.TryFindResource("TlsConnectionErrorPrefixString")?.ToString()
                              ?? "TLS error: ") + ex.Message;
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Disconnect, ProgressStatusType.None, [ title, logged ], false,
                    ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));
                var logMsg = "TLS error while checking code: " + ex.Message;
                _logger!.LogError(logMsg);

                ErrorCodeChanged?.Invoke(this, AuthErrorCode.TlsConnectionError);
                return new AuthResult
                {
                    Result = false,
                    ErrorCode = AuthErrorCode.TlsConnectionError,
                    ValidationError = "TLS error"
                };
            }
            catch (TaskCanceledException ex) // Timeout errors
            {
                // The timeout status is shown only while the network is connected, but the event
                // and the result are produced either way.
                if (ProviderLocator.NetworkProvider.NetworkStatus == NetworkStatus.Connected)
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Disconnect, ProgressStatusType.None,
                        [ title, Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout" ],
                        false, ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));

                var logMsg = "Timeout while checking code: " + ex.Message;
                _logger!.LogError(logMsg);

                ErrorCodeChanged?.Invoke(this, AuthErrorCode.Timeout);
                return new AuthResult
                {
                    Result = false,
                    ErrorCode = AuthErrorCode.Timeout,
                    ValidationError = "Timeout"
                };
            }
            catch (TimeoutException ex)
            {
                // Handled the same way as TaskCanceledException above, giving the same Timeout
                // result.
                if (ProviderLocator.NetworkProvider.NetworkStatus == NetworkStatus.Connected)
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Disconnect, ProgressStatusType.None,
                        [ title, Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Timeout" ],
                        false, ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));

                var logMsg = "Timeout while checking code: " + ex.Message;
                _logger!.LogError(logMsg);

                ErrorCodeChanged?.Invoke(this, AuthErrorCode.Timeout);
                return new AuthResult
                {
                    Result = false,
                    ErrorCode = AuthErrorCode.Timeout,
                    ValidationError = "Timeout"
                };
            }
            catch (HttpRequestException ex)
            {
                // A socket error wrapped in the HTTP exception is passed on, so DNS and reset
                // failures get their own codes.
                var httpInner = ex.InnerException as SocketException;
                if (httpInner is not null)
                {
                    // Delegate to socket error handling to show precise messages
                    return HandleSocketException(code, httpInner, title, endpoint);
                }

                // Other HTTP exceptions show the prefix plus an exception message cut to 200
                // characters.
                var logged = (Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString()
                              ?? "Cannot connect to the API server: ")
                             + ServiceLocator.TextService.LimitLength(
                                ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200), 200);
                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Disconnect, ProgressStatusType.None, [ title, logged ], false,
                    ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));
                var logMsg = "Network error (HttpRequestException) while checking code: " + ex.Message;
                _logger!.LogError(logMsg);

                ErrorCodeChanged?.Invoke(this, AuthErrorCode.NetworkError);
                return new AuthResult
                {
                    Result = false,
                    ErrorCode = AuthErrorCode.NetworkError,
                    ValidationError = "Network error"
                };
            }
            catch (SocketException ex)
            {
                // A socket error thrown directly, not wrapped in an HTTP exception, goes through
                // the same handler.
                return HandleSocketException(code, ex, title, endpoint);
            }
            catch (Exception ex)
            {
                // Any other failure is reported as InternalError, with the status message shown
                // only while the network is connected.
                if (ProviderLocator.NetworkProvider.NetworkStatus == NetworkStatus.Connected)
                    /*
                    * Don't show network error messages if the user is not connected to the network, they will be duplicated
                    */
                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                        StatusType.Disconnect, ProgressStatusType.None,
                        [
                            title,
                            Application.Current.TryFindResource("ErrorGettingTheReminderCodeString")?.ToString() ??
                            string.Empty
                        ],
                        false, ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));

                var logMsg = "Failed to check code: " + ex.Message;
                _logger!.LogError(logMsg);

                ErrorCodeChanged?.Invoke(this, AuthErrorCode.InternalError);
                return new AuthResult { Result = false, ErrorCode = AuthErrorCode.InternalError, ValidationError = "Unknown error" };
            }
        }

        /// <summary>
        /// Maps a socket error code to a user message and an AuthErrorCode. It shows the message as
        /// a Disconnect status, logs the error and raises ErrorCodeChanged. The returned
        /// ValidationError holds the user message itself.
        /// </summary>
        private AuthResult HandleSocketException(string code, SocketException ex, string title, string endpoint = "")
        {
            var dnsPublicMsg = Application.Current.TryFindResource("DnsResolveErrorString")?.ToString();
            var connReset = Application.Current.TryFindResource("ConnectionResetErrorString")?.ToString();
            var networkErrorPrefix = Application.Current.TryFindResource("GenericConnectionErrorPrefixString")?.ToString()
                                     ?? "Cannot connect to the API server: ";

            string userMsg;
            AuthErrorCode authError;
            // ConnectionReset and the DNS-style errors HostNotFound and TryAgain use resource
            // texts when present. Every other code becomes NetworkError with the generic prefix.
            switch (ex.SocketErrorCode)
            {
                case SocketError.ConnectionReset:
                    // When the resource is missing, the exception's own display text is used
                    // without the prefix.
                    userMsg = connReset ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200);
                    authError = AuthErrorCode.ConnectionReset;
                    break;
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                    userMsg = dnsPublicMsg ?? ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200);
                    authError = AuthErrorCode.DnsResolveError;
                    break;
                default:
                    userMsg = networkErrorPrefix + ServiceLocator.TextService.GetExceptionDisplayMessage(ex, 200);
                    authError = AuthErrorCode.NetworkError;
                    break;
            }

            WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                StatusType.Disconnect, ProgressStatusType.None, [ title, userMsg ], false,
                ErrorStatusType.None, true, ApiEndpointFriendlyNames.GetFriendlyName(endpoint), "", "", "", true));
            var logMsg = $"Socket error ({ex.SocketErrorCode}) while checking code: {ex.Message}";
            _logger!.LogError(logMsg);

            ErrorCodeChanged?.Invoke(this, authError);
            return new AuthResult
            {
                Result = false,
                ErrorCode = authError,
                ValidationError = userMsg
            };

        }

        /// <summary>
        /// Called only from SetState when entering Code. It clears the in-memory list, the selected
        /// code and the stored email. The data file is not touched.
        /// </summary>
        private void SignOut()
        {
            AvailableCodes.Clear();
            SetSavedCode();

            WeakReferenceMessenger.Default.Send(
                new ChangeSettingsMessage(nameof(SettingKeys.UserEmail), string.Empty));

            // The countries repository is cleared in the background. Sign-out does not wait for
            // it, and a failure there is only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ServiceLocator.RequestedCountriesRepository.ClearAsync();
                }
                catch (Exception ex)
                {
                    _logger?.LogError($"Failed to clear requested countries on sign-out: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Formats a user-facing error message from the server reply.
        /// Prefers the page title for HTML, otherwise uses the first line of the body.
        /// </summary>
        private string BuildServerReplySecondLine(string body)
        {
            // An empty or blank body gives the same empty-reply text that CheckCodeAsync shows for
            // a 200 with no body.
            if (string.IsNullOrWhiteSpace(body))
                return Application.Current.TryFindResource("VpnCheckCodeApiEmptyResponseString")?.ToString() ?? "The server returned an empty reply";

            // Prefer page title for HTML pages
            try
            {
                // Lazy, case-insensitive and Singleline, so a title split over several lines is
                // still captured, up to the first closing tag.
                var titleMatch = Regex.Match(body, @"<title\s*>\s*(.*?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (titleMatch.Success)
                {
                    var titleText = titleMatch.Groups[1].Value.Trim();
                    if (!string.IsNullOrEmpty(titleText))
                    {
                        // Titles are cut to 200 characters and returned without the "Server reply"
                        // prefix.
                        return titleText.Length > 200 ? titleText.Substring(0, 200) : titleText;
                    }
                }
            }
            catch
            {
                // Fallthrough to generic trimming if regex fails
            }

            // Use first non-empty line, fallback to full body
            var firstLine = body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
                            ?? body.Trim();

            // The first non-empty line is cut to 100 characters. For a body of "Bad gateway"
            // followed by more lines, the result is "Server reply: Bad gateway" when the resource
            // is missing.
            if (firstLine.Length > 100)
                firstLine = firstLine.Substring(0, 100);

            return (Application.Current.TryFindResource("ServerReplyString")?.ToString() ?? "Server reply") + ": " + firstLine;
        }

        /// <summary>
        /// Returns null or empty text as it is and cuts longer text to max characters: a
        /// 300-character body with max 160 keeps its first 160.
        /// </summary>
        private string TruncateForLog(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (text.Length <= max) return text;
            return text.Substring(0, max);
        }

        #endregion
    }
}

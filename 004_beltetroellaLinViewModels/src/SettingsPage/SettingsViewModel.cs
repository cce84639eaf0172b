/*
 * Keeps the account email and selected code shown on the settings page in step with
 * SettingsProvider and with messages from the default WeakReferenceMessenger. Initialize must run
 * first, because it subscribes the four handlers, creates ShowCodeCommand and loads the stored
 * values. Incoming SelectedCode settings are masked until ShowCodeCommand sets the visibility
 * flag. Navigating to the settings or personal information page masks the current code again.
 * Email and Code together decide IsAccountInfoVisible.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using static System.StringComparison;

namespace beltetro.ellaLin.ViewModels.SettingsPage;

public class SettingsViewModel : ObservableObject
{
    private const int CODE_MAX_NUMBERS = 5;
    private const int CODE_MIN_NUMBERS = 2;

    private string _code = string.Empty;
    private string _email = string.Empty;
    private bool _isAccountInfoVisible;
    private bool _isCodeVisible;
    private bool _isUpdateAvailable;

    public void Initialize()
    {
        // Registration holds this instance weakly, so the handlers stop firing once the view model
        // is collected, without an explicit unregister.
        WeakReferenceMessenger.Default.Register<SettingsViewModel, SettingsChangedMessage>(this, OnSettingsChanged);
        WeakReferenceMessenger.Default.Register<SettingsViewModel, SelectedCodeChangedMessage>(this, OnSelectedCodeChanged);
        WeakReferenceMessenger.Default.Register<SettingsViewModel, NavigatedMessage>(this, OnNavigated);
        WeakReferenceMessenger.Default.Register<SettingsViewModel, AuthStateChangedMessage>(this, OnAuthStateChanged);
        ShowCodeCommand = new RelayCommand(ShowExecute);
        UpdateEmailCodeData();
    }

    /// <summary>
    /// Stays null until Initialize assigns it, so a view that binds before then gets no command.
    /// </summary>
    public IRelayCommand ShowCodeCommand { get; private set; } = null!;

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set => SetProperty(ref _isUpdateAvailable, value);
    }

    public string Code
    {
        get => _code;
        set
        {
            // Visibility is recomputed only when the value actually changes. The section stays
            // visible while either Email or Code is non-empty.
            if (SetProperty(ref _code, value)) IsAccountInfoVisible = !string.IsNullOrEmpty(value) || !string.IsNullOrEmpty(Email);
        }
    }

    public string Email
    {
        get => _email;
        set
        {
            if (SetProperty(ref _email, value)) IsAccountInfoVisible = !string.IsNullOrEmpty(value) || !string.IsNullOrEmpty(Code);
        }
    }

    public bool IsAccountInfoVisible
    {
        get => _isAccountInfoVisible;
        set => SetProperty(ref _isAccountInfoVisible, value);
    }

    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        // Other keys are ignored. An empty SelectedCode value is skipped, so the shown code is
        // never cleared from here; only logout clears it.
        if (message.Key.Equals("UserEmail", OrdinalIgnoreCase) && message.Value is string email) Email = email;

        if (message.Key.Equals("SelectedCode", OrdinalIgnoreCase) && message.Value is string code && !string.IsNullOrEmpty(code))
        {
            var newCode = code;
            if (!_isCodeVisible) newCode = MaskCode(newCode);
            Code = newCode;
        }
    }

    private string MaskCode(string code)
    {
        // Codes of seven characters or fewer are returned as they are. Longer codes keep their
        // first five and last two characters; for example, "1234567890" becomes "12345***90".
        // Masking an already masked code returns the same string.
        if (code.Length <= CODE_MIN_NUMBERS + CODE_MAX_NUMBERS) return code;

        var leftPart = code[..CODE_MAX_NUMBERS];

        var rightPart = code[(code.Length - CODE_MIN_NUMBERS)..];

        var middleLength = code.Length - (CODE_MIN_NUMBERS + CODE_MAX_NUMBERS);

        var hiddenPart = new string('*', middleLength);

        return leftPart + hiddenPart + rightPart;
    }

    private void OnSelectedCodeChanged(object recipient, SelectedCodeChangedMessage message)
    {
        Code = message.NewCode.Code;
    }

    private void ShowExecute()
    {
        _isCodeVisible = true;
        // Reads the full stored code rather than unmasking Code, because the masked characters
        // cannot be recovered.
        var savedCode = SettingsProvider.Instance.GetSetting("SelectedCode", string.Empty);
        Code = savedCode;
    }

    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        // Runs even after ShowCodeCommand, so returning to these pages hides the code again for
        // display. The visibility flag itself is left set.
        if (message.Page is Models.Enums.PagesEnum.SettingsPage or Models.Enums.PagesEnum.PersonalInformationPage)
            Code = MaskCode(Code);
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        switch (message.CurrentState)
        {
            case Models.Enums.AuthState.Ok:
                UpdateEmailCodeData();
                break;
            case Models.Enums.AuthState.LoggedOut:
                Email = string.Empty;
                Code = string.Empty;
                break;
        }
    }

    private void UpdateEmailCodeData()
    {
        var newEmail = SettingsProvider.Instance.GetSetting<string>("UserEmail");
        var newCode = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
        // When nothing changed, PropertyChanged is still raised so bindings refresh. The code is
        // assigned unmasked here.
        if (!newEmail.Equals(Email))
            Email = newEmail;
        else
            OnPropertyChanged(nameof(Email));
        if (!newCode.Equals(Code))
            Code = newCode;
        else
            OnPropertyChanged(nameof(Code));
    }
}

using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Sign-in with an activation code or an e-mail and PIN code, and the codes of the account.
/// </summary>
public interface IAuthService
{
   event EventHandler? ActiveCodeChanged;
   event EventHandler<AuthState>? AuthStateChanged;
   event EventHandler<AuthErrorCode>? ErrorCodeChanged;

   List<ActivationCode> AvailableCodes { get; }
   bool IsInitialStartupLoad { get; set; }
   string LastEnteredEmail { get; set; }
   AuthState? State { get; }

   Task AuthorizeAsync(string input);
   Task<AuthResult> CheckCodeAsync(string code, CancellationToken cancellationToken = default);
   Task<bool> CheckPinCodeAsync(string pinCode, string email, bool isNewEmail, CancellationToken cancellationToken = default);
   string? GetSelectedCode();
   Task InitializeAsync();
   Task SendCodeToEmailAsync(string email, bool needToSaveEmail = true);
   void SetSavedCode(string code = "", long? timeRemaining = null);
   void SetState(AuthState newState);
   Task SignOutAsync();
   void SkipAuth();
   void UpdateAvailableCodes(bool force = false);
}

namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Sign-in state. NotLogged is the state after a sign-out or a failed check, Logged the state right
/// after a sign-in (the window then waits for the configs and sets Authorized), Skipped the guest
/// mode. The second names stand for the same values, since the callers read one state under
/// either name.
/// </summary>
public enum AuthState
{
   NotLogged = 0,
   Logged,
   Authorized,
   Logging,
   Skipped,
   WaitingForPinCode,
   Expired,
   Blocked,
   Cancel,
   NewUserOnboarding,
   LoginError,

   None = NotLogged,
   LoggedOut = NotLogged,
   NotLoggedIn = NotLogged,
   NotAuthorized = NotLogged,
   NotAuthenticated = NotLogged,
   Unauthenticated = NotLogged,
   Unathenticated = NotLogged,
   Unauthorized = NotLogged,
   Deactivated = NotLogged,
   Disconnected = NotLogged,
   Failed = NotLogged,
   Register = NotLogged,
   Login = NotLogged,
   HostOnboarding = NotLogged,
   LoggedIn = Logged,
   Authenticated = Logged,
   Activated = Logged,
   ConfigLoaded = Logged,
   Success = Authorized,
   Forbidden = Authorized,
   Pending = Logging,
   CodeCheck = Logging,
   Anonymous = Skipped,
   Guest = Skipped,
   EmailSent = WaitingForPinCode,
   WaitingActivation = WaitingForPinCode,
   Restricted = Blocked,
   Fail = LoginError,
   Invalid = LoginError,
   InvalidCode = LoginError
}

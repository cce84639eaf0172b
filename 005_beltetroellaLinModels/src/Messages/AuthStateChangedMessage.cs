/*
 * Carries the new authentication state to subscribers after it changes.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class AuthStateChangedMessage
{
    public AuthStateChangedMessage(AuthState currentState)
    {
        CurrentState = currentState;
    }

    public AuthState CurrentState { get; }
}

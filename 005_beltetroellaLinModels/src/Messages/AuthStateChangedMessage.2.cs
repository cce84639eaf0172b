/*
 * Carries the new authentication state as a message whose state is fixed at construction.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class AuthStateChangedMessage(AuthState currentState)
{
    public AuthState CurrentState { get; } = currentState;
}

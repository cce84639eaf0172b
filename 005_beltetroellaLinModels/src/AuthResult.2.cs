/*
 * Carries the outcome of an authentication attempt: a success flag, error text and an error code.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models;

public class AuthResult
{
    public bool Result;
    public string ValidationError;
    public AuthErrorCode ErrorCode;
}

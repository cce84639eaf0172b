/*
 * Holds an authentication outcome: success flag, validation message and error code.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models;

public class AuthResult
{
   public bool Result;
   public string? ValidationError;
   public AuthErrorCode ErrorCode;
}

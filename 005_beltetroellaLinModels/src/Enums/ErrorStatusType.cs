namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Severity of a status; Fail stands for the same value as Error.
/// </summary>
public enum ErrorStatusType
{
   None = 0,
   Success,
   Warning,
   Error,

   Fail = Error
}

namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// How a dialog was closed. A dialog dismissed without a choice gives Cancelled. The second names
/// stand for the same values, since the callers read one result under either name.
/// </summary>
public enum OperationResult
{
   Cancelled = 0,
   OK,
   Fail,

   Cancel = Cancelled,
   Ok = OK,
   Okay = OK,
   Accept = OK,
   Accepted = OK,
   Success = OK,
   Yes = OK
}

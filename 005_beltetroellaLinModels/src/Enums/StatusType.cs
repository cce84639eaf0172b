namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Kind of a status sent with a StatusChangedMessage. The second names stand for the same values,
/// since the senders and the receivers read one status under either name.
/// </summary>
public enum StatusType
{
   Default = 0,
   Info,
   Error,
   Connecting,
   Disconnected,

   Neutral = Default,
   Correct = Default,
   Information = Info,
   Progress = Info,
   Message = Error,
   Incorrect = Error,
   NotConnected = Disconnected
}

namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Progress that goes with a status. The second names stand for the same values, since the
/// senders and the receivers read one kind under either name.
/// </summary>
public enum ProgressStatusType
{
   None = 0,
   Progress,
   Finished,
   Initialization,
   Whitelist,

   Default = None,
   NoProgress = None,
   Indeterminate = Progress,
   Loading = Progress,
   ProgressOnly = Progress,
   Full = Finished
}

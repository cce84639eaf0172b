using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Dialogs;

/// <summary>
/// What the error dialog shows of a failed request.
/// </summary>
public class StatusErrorDialogParams
{
   public string Title { get; set; } = string.Empty;
   public string FirstErrorMessage { get; set; } = string.Empty;
   public string SecondErrorMessage { get; set; } = string.Empty;
   public ErrorStatusType ErrorStatusType { get; set; }
   public string Endpoint { get; set; } = string.Empty;
   public string StatusCode { get; set; } = string.Empty;
   public string RequestId { get; set; } = string.Empty;
   public string ServerReply { get; set; } = string.Empty;
}

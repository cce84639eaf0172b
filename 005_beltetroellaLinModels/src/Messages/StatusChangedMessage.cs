using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

/// <summary>
/// A status to show: its kind, its progress and its texts, and for a failed request the details
/// that the error dialog shows (endpoint, status code, request id, server reply). Subject and
/// errorContent, given for a failed tariffs request, are read by no receiver.
/// </summary>
public class StatusChangedMessage(
   StatusType status,
   ProgressStatusType progressStatusType,
   List<string> messages,
   bool isSigningIn = false,
   ErrorStatusType errorStatusType = ErrorStatusType.None,
   bool needToShowModal = false,
   string endpoint = "",
   string statusCode = "",
   string requestId = "",
   string serverReply = "",
   bool isAuthError = false,
   string subject = "",
   string errorContent = "")
{
   public StatusType Status { get; } = status;
   public ProgressStatusType ProgressStatusType { get; } = progressStatusType;
   public List<string> Messages { get; } = messages;
   public bool IsSigningIn { get; } = isSigningIn;
   public ErrorStatusType ErrorStatusType { get; } = errorStatusType;
   public bool NeedToShowModal { get; } = needToShowModal;
   public string Endpoint { get; } = endpoint;
   public string StatusCode { get; } = statusCode;
   public string RequestId { get; } = requestId;
   public string ServerReply { get; } = serverReply;
   public bool IsAuthError { get; } = isAuthError;
}

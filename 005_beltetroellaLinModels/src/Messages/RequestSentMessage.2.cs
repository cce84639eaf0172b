/*
 * Carries a request success flag, which stays settable after construction.
 */
namespace beltetro.ellaLin.Models.Messages;

public class RequestSentMessage(bool isSuccess)
{
    public bool IsSuccess { get; set; } = isSuccess;
}

/*
 * Reports whether a request succeeded; IsSuccess stays writable after construction.
 */
namespace beltetro.ellaLin.Models.Messages;

public class RequestSentMessage
{
    public RequestSentMessage(bool isSuccess)
    {
        IsSuccess = isSuccess;
    }

    public bool IsSuccess { get; set; }
}

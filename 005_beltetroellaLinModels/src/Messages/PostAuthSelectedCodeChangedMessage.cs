/*
 * Empty marker message signalling that the post-auth selected code changed.
 */
namespace beltetro.ellaLin.Models.Messages;

public class PostAuthSelectedCodeChangedMessage
{
    public PostAuthSelectedCodeChangedMessage()
    {
    }
}

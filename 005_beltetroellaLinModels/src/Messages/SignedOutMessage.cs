/*
 * Empty marker message sent after the user signs out.
 */
namespace beltetro.ellaLin.Models.Messages;

public class SignedOutMessage
{
    public SignedOutMessage()
    {
    }
}

/*
 * Empty marker message signalling that the servers were refreshed.
 */
namespace beltetro.ellaLin.Models.Messages;

public class ServersRefreshedMessage
{
    public ServersRefreshedMessage()
    {
    }
}

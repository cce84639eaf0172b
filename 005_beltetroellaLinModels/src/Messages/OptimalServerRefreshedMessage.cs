namespace beltetro.ellaLin.Models.Messages;

public class OptimalServerRefreshedMessage
{
    /// <summary>
    /// Written as Server.Server because the namespace and the class share the name.
    /// </summary>
    public OptimalServerRefreshedMessage(Server.Server server)
    {
        Server = server;
    }

    public Server.Server Server { get; }
}

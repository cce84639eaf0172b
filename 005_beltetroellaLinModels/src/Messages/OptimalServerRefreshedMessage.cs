namespace beltetro.ellaLin.Models.Messages;

public class OptimalServerRefreshedMessage
{
    /// <summary>
    /// Written as Models.Server.Server because the namespaces Models.Server and Models.Messages.Server
    /// share the name of the class.
    /// </summary>
    public OptimalServerRefreshedMessage(Models.Server.Server server)
    {
        Server = server;
    }

    public Models.Server.Server Server { get; }
}

/*
 * Carries the refreshed server object, fixed at construction.
 */
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Models.Messages;

public class OptimalServerRefreshedMessage(Server.Server server)
{
    public Server.Server Server { get; } = server;
}

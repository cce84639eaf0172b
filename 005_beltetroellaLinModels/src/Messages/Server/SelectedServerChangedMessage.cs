namespace beltetro.ellaLin.Models.Messages.Server;

/// <summary>
/// Sent after the user selected another server.
/// </summary>
public class SelectedServerChangedMessage(Models.Server.Server server)
{
   public Models.Server.Server Server { get; } = server;
}

namespace beltetro.ellaLin.Models.Messages.Server;

/// <summary>
/// Sent after the server for automatic connection changed.
/// </summary>
public class SelectedAutomationServerChangedMessage(Models.Server.Server server)
{
   public Models.Server.Server Server { get; } = server;
}

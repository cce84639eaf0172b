namespace beltetro.ellaLin.Models.Messages.Server;

/// <summary>
/// Sent when the server list becomes ready or stops being ready.
/// </summary>
public class ServersReadyChangedMessage(bool isReady)
{
   public bool IsReady { get; } = isReady;
}

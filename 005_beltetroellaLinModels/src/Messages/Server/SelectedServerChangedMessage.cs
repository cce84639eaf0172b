namespace beltetro.ellaLin.Models.Messages.Server;

public class SelectedServerChangedMessage
{
}

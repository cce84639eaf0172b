namespace beltetro.ellaLin.Models.Messages;

public class TimerTickMessage
{
}

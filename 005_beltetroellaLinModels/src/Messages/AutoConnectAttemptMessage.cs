namespace beltetro.ellaLin.Models.Messages;

public class AutoConnectAttemptMessage
{
    public AutoConnectAttemptMessage(int currentAttempt, int totalAttempts, string protocolCode, string obfuscationCodes, bool isFinished)
    {
        CurrentAttempt = currentAttempt;
        TotalAttempts = totalAttempts;
        ProtocolCode = protocolCode;
        ObfuscationCodes = obfuscationCodes;
        IsFinished = isFinished;
    }

    public int CurrentAttempt { get; }
    public int TotalAttempts { get; }
    public string ProtocolCode { get; }
    public string ObfuscationCodes { get; }
    public bool IsFinished { get; }
}

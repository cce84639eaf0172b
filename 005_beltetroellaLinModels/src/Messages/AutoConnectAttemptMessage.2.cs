/*
 * Carries auto-connect progress: attempt number, total attempts, protocol and codes strings, and
 * whether the attempt sequence has finished.
 */
namespace beltetro.ellaLin.Models.Messages;

public class AutoConnectAttemptMessage(
int currentAttempt,
int totalAttempts,
string protocolCode,
string obfuscationCodes,
bool isFinished)
{
    public int CurrentAttempt { get; } = currentAttempt;
    public int TotalAttempts { get; } = totalAttempts;
    public string ProtocolCode { get; } = protocolCode;
    public string ObfuscationCodes { get; } = obfuscationCodes;
    public bool IsFinished { get; } = isFinished;
}

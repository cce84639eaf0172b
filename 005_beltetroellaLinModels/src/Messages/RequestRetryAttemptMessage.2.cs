/*
 * Carries retry progress for a request: attempt, maximum, endpoint, display and finished flags,
 * and a retry type defaulting to None. FormatAttempt builds a localized counter text, either from
 * this instance or from explicit numbers.
 */
using System.Windows;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class RequestRetryAttemptMessage(int attempt, int maxAttempts, string endpoint = "", bool needShow = false, bool isFinished = false, RequestRetryType requestRetryType = RequestRetryType.None)
{
    public int Attempt { get; } = attempt;
    public int MaxAttempts { get; } = maxAttempts;
    public string Endpoint { get; } = endpoint;
    public bool NeedShow { get; } = needShow;
    public bool IsFinished { get; } = isFinished;
    public RequestRetryType RequestRetryType { get; } = requestRetryType;

    public string FormatAttempt()
    {
        return FormatAttempt(Attempt, MaxAttempts);
    }

    public static string FormatAttempt(int attempt, int maxAttempts)
    {
        // The text comes from the "AttemptString" application resource, falling back to "Attempt"
        // when the lookup yields null; for example attempt 2 of 5 gives "Attempt 2/5".
        var attemptString = Application.Current.TryFindResource("AttemptString")?.ToString() ?? "Attempt";
        return $"{attemptString} {attempt}/{maxAttempts}";
    }
}

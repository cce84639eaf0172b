/*
 * Describes one retry attempt of a request: the attempt number and maximum, the endpoint, whether
 * to show it, whether retrying has finished, and the retry type. Only the two counts are required.
 */
using beltetro.ellaLin.Models.Enums;
using System.Windows;

namespace beltetro.ellaLin.Models.Messages;

public class RequestRetryAttemptMessage
{
    public RequestRetryAttemptMessage(
        int attempt,
        int maxAttempts,
        string endpoint = "",
        bool needShow = false,
        bool isFinished = false,
        RequestRetryType requestRetryType = RequestRetryType.None)
    {
        Attempt = attempt;
        MaxAttempts = maxAttempts;
        Endpoint = endpoint;
        NeedShow = needShow;
        IsFinished = isFinished;
        RequestRetryType = requestRetryType;
    }

    public int Attempt { get; }

    public int MaxAttempts { get; }

    public string Endpoint { get; }

    public bool NeedShow { get; }

    public bool IsFinished { get; }

    public RequestRetryType RequestRetryType { get; }

    public string FormatAttempt()
    {
        return FormatAttempt(Attempt, MaxAttempts);
    }

    public static string FormatAttempt(int attempt, int maxAttempts)
    {
        // Looks up the localized AttemptString resource and falls back to "Attempt" when it is
        // missing. For attempt 2 of 5 without the resource, the result is "Attempt 2/5".
        var attemptString = Application.Current.TryFindResource("AttemptString")?.ToString() ?? "Attempt";

        return $"{attemptString} {attempt}/{maxAttempts}";
    }
}

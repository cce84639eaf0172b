namespace beltetro.ellaLin.Watcher;

/// <summary>
/// Exit codes of the watcher bootstrap ("watcher.exe --watch"). Its own failure codes lie from
/// 16000 to 16999 (16002: the elevation prompt was cancelled); they name a cause that running the
/// bootstrap again does not remove. Other codes, such as a crash, may pass on a retry.
/// </summary>
public static class WatcherBootstrapExitCodes
{
    public static bool IsNonRetryable(int exitCode) => exitCode is >= 16000 and <= 16999;
}

/*
 * Cancels a CancellationTokenSource, does nothing when the source is null, and swallows any
 * exception Cancel throws.
 */
using System.Threading;

namespace beltetro.ellaLin.Infrastructure.Extensions;

public static class CancellationTokenSourceExtensions
{
    public static void SafeCancel(this CancellationTokenSource cts)
    {
        try
        {
            cts?.Cancel();
        }
        catch
        {
            // ignored
        }
    }
}

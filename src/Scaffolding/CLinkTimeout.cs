/*
 * Converts a TimeSpan timeout into the native uint millisecond value, keeping uint.MaxValue for
 * infinite.
 */
using System.Runtime.CompilerServices;

namespace LorraLia.CLink.Scaffolding;

internal static class CLinkTimeout
{
    public static uint ToNativeMilliseconds(TimeSpan timeout, [CallerArgumentExpression(nameof(timeout))] string parameterName = "timeout")
    {
        // InfiniteTimeSpan is -1 ms and is checked first, so only other negative values reach the
        // throw below.
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            return uint.MaxValue;
        }

        if (timeout < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                timeout,
                "Timeout must be non-negative or Timeout.InfiniteTimeSpan.");
        }

        if (timeout == TimeSpan.Zero)
        {
            return 0;
        }

        // Finite timeouts are truncated to whole milliseconds and capped at uint.MaxValue - 1 so
        // they can't match the infinite value: 1.9 ms becomes 1, 0.4 ms becomes 0, and 60 days
        // (5,184,000,000 ms) becomes 4,294,967,294.
        return timeout.TotalMilliseconds >= uint.MaxValue
            ? uint.MaxValue - 1U
            : (uint)timeout.TotalMilliseconds;
    }
}

/*
 * Turns any non-Ok status into an InvalidOperationException that names the operation and the
 * status, for example "clink_session_get_address failed with status 'Timeout'."
 */
namespace LorraLia.CLink.Scaffolding;

internal static class CLinkExceptionHelpers
{
    public static void ThrowIfFailed(CLinkStatus status, string operation)
    {
        if (status.IsSuccess())
        {
            return;
        }

        throw new InvalidOperationException($"{operation} failed with status '{status}'.");
    }
}

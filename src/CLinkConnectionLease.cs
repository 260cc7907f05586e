namespace LorraLia.CLink;

internal sealed partial class CLinkConnectionLease
{
    internal static unsafe CLinkStatus TrySendScoped(
        IntPtr connection,
        ulong payloadLength,
        ICLinkScopedMessageWriter writer)
    {
        // Cleared first, so an exception left on this thread by an earlier call is not rethrown
        // here.
        currentCallbackException = null;
        currentWriter = writer;
        try
        {
            var status = TrySendScoped(connection, payloadLength, &ScopedSendCallback, IntPtr.Zero);
            ThrowCallbackExceptionIfNeeded();
            return status;
        }
        finally
        {
            // Cleared even when throwing, so a later callback outside a scope finds no writer and
            // returns InvalidArgument.
            currentWriter = null;
        }
    }

    internal static unsafe CLinkStatus TryReceiveScoped(
        IntPtr connection,
        ICLinkScopedMessageReader reader,
        out ulong receivedLength)
    {
        currentCallbackException = null;
        currentReader = reader;
        try
        {
            var status = NativeMethods.clink_connection_recv_handle_try(
                connection,
                &ScopedReceiveCallback,
                IntPtr.Zero,
                out receivedLength);
            ThrowCallbackExceptionIfNeeded();
            return status;
        }
        finally
        {
            currentReader = null;
        }
    }
}

/*
 * Wraps raw native handles in safe handles and managed objects, and makes sure the raw handle is
 * released when wrapping fails. Each method takes ownership of the pointer it is given. On an
 * exception it closes the pointer itself: directly through the native close function if no safe
 * handle exists yet, otherwise by disposing the safe handle. The connection and session paths hold
 * a CLinkSafeHandleLease while they query the native address, then join that address to the native
 * info struct through the mapper extensions before building the wrapper.
 */
namespace LorraLia.CLink.Interop;

internal static class CLinkNativeHandleOwnership
{
    internal static T AdoptRuntime<T>(
        IntPtr rawHandle,
        Func<CLinkRuntimeSafeHandle, T> wrapperFactory)
    {
        ArgumentNullException.ThrowIfNull(wrapperFactory);
        // Stays null until FromIntPtr succeeds, which lets the catch block tell whether the raw
        // pointer still needs a direct destroy.
        CLinkRuntimeSafeHandle? handle = null;

        try
        {
            handle = CLinkRuntimeSafeHandle.FromIntPtr(rawHandle);
            return wrapperFactory(handle);
        }
        catch
        {
            if (handle is null)
            {
                // No safe handle owns the pointer yet, so destroy it directly; its status is
                // ignored because the original exception is rethrown.
                NativeMethods.clink_runtime_destroy(rawHandle);
            }
            else
            {
                // The safe handle owns the pointer now, and disposing it releases through
                // ReleaseHandle, so no second destroy is issued.
                handle.Dispose();
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    internal static T AdoptListener<T>(
        IntPtr rawHandle,
        Func<CLinkListenerSafeHandle, T> wrapperFactory)
    {
        ArgumentNullException.ThrowIfNull(wrapperFactory);
        // Same pattern as AdoptRuntime, with clink_listener_close used when the pointer was never
        // wrapped.
        CLinkListenerSafeHandle? handle = null;

        try
        {
            handle = CLinkListenerSafeHandle.FromIntPtr(rawHandle);
            return wrapperFactory(handle);
        }
        catch
        {
            if (handle is null)
            {
                NativeMethods.clink_listener_close(rawHandle);
            }
            else
            {
                handle.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// The public overload binds the address reader to GetConnectionAddress; the internal overload
    /// accepts any reader function.
    /// </summary>
    public static CLinkConnection AdoptConnection(
        IntPtr rawHandle,
        CLinkNativeChannelInfo nativeInfo,
        out CLinkChannelInfo channelInfo)
        => AdoptConnection(
            rawHandle,
            nativeInfo,
            out channelInfo,
            CLinkNativeAddressHelpers.GetConnectionAddress);

    internal static CLinkConnection AdoptConnection(
        IntPtr rawHandle,
        CLinkNativeChannelInfo nativeInfo,
        out CLinkChannelInfo channelInfo,
        Func<IntPtr, string> addressReader)
    {
        ArgumentNullException.ThrowIfNull(addressReader);
        // From this point the safe handle owns the pointer, and every failure below disposes it.
        var handle = CLinkConnectionSafeHandle.FromIntPtr(rawHandle);

        try
        {
            // The lease add-refs the handle for the address read so it can't be released mid-call,
            // and it throws ObjectDisposedException if the handle is already closed or invalid.
            using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkConnection));
            var address = addressReader(lease.Handle);
            channelInfo = nativeInfo.ToManaged(address);
            // On success CLinkConnection takes the handle; the lease's reference is dropped when
            // the using scope exits.
            return new CLinkConnection(handle, channelInfo);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Variant that returns a status: a non-Ok info query disposes the handle and returns that
    /// status with a null connection instead of throwing, while failures in the address read still
    /// throw.
    /// </summary>
    public static CLinkStatus TryAdoptConnectionWithInfoQuery(
        IntPtr rawHandle,
        out CLinkConnection? connection)
    {
        var handle = CLinkConnectionSafeHandle.FromIntPtr(rawHandle);

        try
        {
            using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkConnection));
            // Create sets only Size and leaves AbiVersion zero before the struct is passed by ref
            // to clink_connection_get_info.
            var info = CLinkNativeChannelInfo.Create();
            var status = NativeMethods.clink_connection_get_info(lease.Handle, ref info);
            if (status != CLinkStatus.Ok)
            {
                // This dispose runs inside the lease scope, so the SafeHandle defers the native
                // close until the lease's reference is released at the end of the using block.
                handle.Dispose();
                connection = null;
                return status;
            }

            var address = CLinkNativeAddressHelpers.GetConnectionAddress(lease.Handle);
            connection = new CLinkConnection(handle, info.ToManaged(address));
            return CLinkStatus.Ok;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    public static CLinkSession AdoptSession(
        IntPtr rawHandle,
        CLinkNativeSessionInfo nativeInfo,
        out CLinkSessionInfo sessionInfo)
    {
        // Same shape as the connection path, but the address is read with
        // clink_session_get_address.
        var handle = CLinkSessionSafeHandle.FromIntPtr(rawHandle);

        try
        {
            using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkSession));
            var address = CLinkNativeAddressHelpers.GetSessionAddress(lease.Handle);
            sessionInfo = nativeInfo.ToManaged(address);
            return new CLinkSession(handle, sessionInfo);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }
}

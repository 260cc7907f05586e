/*
 * SafeHandle subclasses for the native runtime, listener, session, connection and RPC session,
 * each released through its matching native close or destroy function. All of them treat zero and
 * minus one as invalid and own their pointer, so disposal or finalization calls ReleaseHandle at
 * most once and skips it for invalid values. FromIntPtr wraps an existing raw pointer instead of
 * taking one from a P/Invoke return.
 */
using Microsoft.Win32.SafeHandles;

namespace LorraLia.CLink.Interop;

internal sealed class CLinkRuntimeSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public CLinkRuntimeSafeHandle()
        : base(true)
    {
    }

    public static CLinkRuntimeSafeHandle FromIntPtr(IntPtr handle)
    {
        var safeHandle = new CLinkRuntimeSafeHandle();
        // SetHandle is protected, so this factory is how outside code attaches a raw pointer;
        // passing zero or -1 gives a handle that reports IsInvalid.
        safeHandle.SetHandle(handle);
        return safeHandle;
    }

    protected override bool ReleaseHandle()
        => NativeMethods.clink_runtime_destroy(handle) == CLinkStatus.Ok;
}

internal sealed class CLinkListenerSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public CLinkListenerSafeHandle()
        : base(true)
    {
    }

    public static CLinkListenerSafeHandle FromIntPtr(IntPtr handle)
    {
        var safeHandle = new CLinkListenerSafeHandle();
        safeHandle.SetHandle(handle);
        return safeHandle;
    }

    protected override bool ReleaseHandle()
        => NativeMethods.clink_listener_close(handle) == CLinkStatus.Ok;
}

internal sealed class CLinkSessionSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public CLinkSessionSafeHandle()
        : base(true)
    {
    }

    public static CLinkSessionSafeHandle FromIntPtr(IntPtr handle)
    {
        var safeHandle = new CLinkSessionSafeHandle();
        safeHandle.SetHandle(handle);
        return safeHandle;
    }

    protected override bool ReleaseHandle()
        => NativeMethods.clink_session_close(handle) == CLinkStatus.Ok;
}

internal sealed class CLinkConnectionSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public CLinkConnectionSafeHandle()
        : base(true)
    {
    }

    public static CLinkConnectionSafeHandle FromIntPtr(IntPtr handle)
    {
        var safeHandle = new CLinkConnectionSafeHandle();
        safeHandle.SetHandle(handle);
        return safeHandle;
    }

    /// <summary>
    /// SetHandleAsInvalid marks the handle closed without calling ReleaseHandle, so later disposal
    /// no longer closes the native connection.
    /// </summary>
    internal void MarkTransferred()
    {
        SetHandleAsInvalid();
    }

    protected override bool ReleaseHandle()
        => NativeMethods.clink_connection_close(handle) == CLinkStatus.Ok;
}

internal sealed class CLinkRpcSessionSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public CLinkRpcSessionSafeHandle()
        : base(true)
    {
    }

    public static CLinkRpcSessionSafeHandle FromIntPtr(IntPtr handle)
    {
        var safeHandle = new CLinkRpcSessionSafeHandle();
        safeHandle.SetHandle(handle);
        return safeHandle;
    }

    protected override bool ReleaseHandle()
        => NativeMethods.clink_rpc_session_close(handle) == CLinkStatus.Ok;
}

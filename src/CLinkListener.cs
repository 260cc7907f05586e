/*
 * Wraps a native listener handle and turns native accepts into managed connection or session
 * objects. Every accept method follows the same order: check that the listener is not disposed,
 * lease the handle for the length of the call, prepare a native result struct with its Create
 * method, then call the native accept. On Ok, the returned native handle is adopted into a managed
 * object together with the mapped channel or session details; on any other status the outputs are
 * null or default and the status is returned unchanged. Dispose first cancels waits that are still
 * in progress and then releases the handle.
 */
using LorraLia.CLink.Scaffolding;

namespace LorraLia.CLink;

public sealed class CLinkListener : IDisposable
{
    /// <summary>
    /// Owns the native listener; the accept calls use it through CLinkSafeHandleLease instead of
    /// touching the raw pointer directly.
    /// </summary>
    private readonly CLinkListenerSafeHandle handle;

    internal CLinkListener(CLinkListenerSafeHandle handle)
    {
        this.handle = handle;
    }

    /// <summary>
    /// Returns the raw pointer without adding a reference, so the caller must keep the listener
    /// undisposed while using it.
    /// </summary>
    internal IntPtr DangerousHandle => handle.DangerousGetHandle();

    /// <summary>
    /// Non-blocking connection accept that returns the new connection together with its session and
    /// channel details.
    /// </summary>
    public CLinkStatus AcceptTry(out CLinkConnection? connection, out CLinkAcceptResult acceptResult)
    {
        EnsureNotDisposed();
        using var handleLease = new CLinkSafeHandleLease(handle, nameof(CLinkListener));
        // The native result is prepared before the call and passed by ref for the native side to
        // fill.
        var nativeResult = CLinkNativeAcceptResult.Create();
        var status = NativeMethods.clink_listener_accept_try(handleLease.Handle, out var connectionHandle, ref nativeResult);
        if (status == CLinkStatus.Ok)
        {
            // The native connection handle is adopted only on success, and the channel details it
            // produces become both the connection's ChannelInfo and the accept result's Channel.
            connection = CLinkNativeHandleOwnership.AdoptConnection(connectionHandle, nativeResult.Channel, out var channelInfo);
            acceptResult = new CLinkAcceptResult(CLinkNativeMappers.ToManaged(nativeResult.Session), channelInfo);
            return status;
        }

        // On failure no managed object is created and both outputs are cleared, so callers should
        // test the status rather than the outputs.
        acceptResult = default;
        connection = null;
        return status;
    }

    /// <summary>
    /// Same as AcceptTry, but the native call may wait up to the timeout, which is converted to
    /// native milliseconds.
    /// </summary>
    public CLinkStatus AcceptWait(TimeSpan timeout, out CLinkConnection? connection, out CLinkAcceptResult acceptResult)
    {
        EnsureNotDisposed();
        using var handleLease = new CLinkSafeHandleLease(handle, nameof(CLinkListener));
        var nativeResult = CLinkNativeAcceptResult.Create();
        var status = NativeMethods.clink_listener_accept_wait(
            handleLease.Handle,
            CLinkTimeout.ToNativeMilliseconds(timeout),
            out var connectionHandle,
            ref nativeResult);
        if (status == CLinkStatus.Ok)
        {
            connection = CLinkNativeHandleOwnership.AdoptConnection(connectionHandle, nativeResult.Channel, out var channelInfo);
            acceptResult = new CLinkAcceptResult(CLinkNativeMappers.ToManaged(nativeResult.Session), channelInfo);
            return status;
        }

        acceptResult = default;
        connection = null;
        return status;
    }

    /// <summary>
    /// Same shape as AcceptWait but calls a separate native connection-accept entry point.
    /// </summary>
    public CLinkStatus AcceptConnectionWait(TimeSpan timeout, out CLinkConnection? connection, out CLinkAcceptResult acceptResult)
    {
        EnsureNotDisposed();
        using var handleLease = new CLinkSafeHandleLease(handle, nameof(CLinkListener));
        var nativeResult = CLinkNativeAcceptResult.Create();
        var status = NativeMethods.clink_listener_accept_connection_wait(
            handleLease.Handle,
            CLinkTimeout.ToNativeMilliseconds(timeout),
            out var connectionHandle,
            ref nativeResult);
        if (status == CLinkStatus.Ok)
        {
            connection = CLinkNativeHandleOwnership.AdoptConnection(connectionHandle, nativeResult.Channel, out var channelInfo);
            acceptResult = new CLinkAcceptResult(CLinkNativeMappers.ToManaged(nativeResult.Session), channelInfo);
            return status;
        }

        acceptResult = default;
        connection = null;
        return status;
    }

    /// <summary>
    /// Non-blocking session accept. On Ok it adopts the native session handle and fills sessionInfo
    /// from the native session struct.
    /// </summary>
    public CLinkStatus AcceptSessionTry(out CLinkSession? session, out CLinkSessionInfo sessionInfo)
    {
        EnsureNotDisposed();
        using var handleLease = new CLinkSafeHandleLease(handle, nameof(CLinkListener));
        var nativeSession = CLinkNativeSessionInfo.Create();
        var status = NativeMethods.clink_listener_accept_session_try(handleLease.Handle, out var sessionHandle, ref nativeSession);
        if (status == CLinkStatus.Ok)
        {
            session = CLinkNativeHandleOwnership.AdoptSession(sessionHandle, nativeSession, out sessionInfo);
            return status;
        }

        sessionInfo = default;
        session = null;
        return status;
    }

    /// <summary>
    /// Blocking form of AcceptSessionTry, bounded by the converted timeout.
    /// </summary>
    public CLinkStatus AcceptSessionWait(TimeSpan timeout, out CLinkSession? session, out CLinkSessionInfo sessionInfo)
    {
        EnsureNotDisposed();
        using var handleLease = new CLinkSafeHandleLease(handle, nameof(CLinkListener));
        var nativeSession = CLinkNativeSessionInfo.Create();
        var status = NativeMethods.clink_listener_accept_session_wait(
            handleLease.Handle,
            CLinkTimeout.ToNativeMilliseconds(timeout),
            out var sessionHandle,
            ref nativeSession);
        if (status == CLinkStatus.Ok)
        {
            session = CLinkNativeHandleOwnership.AdoptSession(sessionHandle, nativeSession, out sessionInfo);
            return status;
        }

        sessionInfo = default;
        session = null;
        return status;
    }

    /// <summary>
    /// Cancelling before disposing lets accept calls blocked on other threads return instead of
    /// waiting on a handle that is being closed.
    /// </summary>
    public void Dispose()
    {
        CancelInFlightWaits();
        handle.Dispose();
    }

    /// <summary>
    /// Both a never-valid handle and an already closed one are reported as ObjectDisposedException.
    /// </summary>
    private void EnsureNotDisposed()
    {
        if (handle.IsInvalid || handle.IsClosed)
        {
            throw new ObjectDisposedException(nameof(CLinkListener));
        }
    }

    /// <summary>
    /// Never throws for a disposed listener. A repeated Dispose returns early, and a close that
    /// races with the check is caught, so a second call does nothing.
    /// </summary>
    private void CancelInFlightWaits()
    {
        bool addRef = false;
        try
        {
            if (handle.IsInvalid || handle.IsClosed)
            {
                return;
            }

            handle.DangerousAddRef(ref addRef);
            NativeMethods.clink_listener_cancel(handle.DangerousGetHandle());
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }
}

/*
 * Holds an immutable snapshot of a session's identifiers and channel counts, and wraps the native
 * session handle. Heartbeat and TryOpenConnection borrow the handle through a lease that is
 * disposed when the call returns. On success, TryOpenConnection passes the new pointer and native
 * channel info to the ownership helper, which yields the connection and the managed channel info.
 * Dispose calls the native session cancel while the handle is still open, then disposes the
 * handle.
 */
using LorraLia.CLink.Scaffolding;

namespace LorraLia.CLink;

public readonly struct CLinkSessionInfo
{
    public CLinkSessionInfo(
        ulong sessionId,
        ulong sessionEpoch,
        ulong clientInstanceIdLow,
        ulong clientInstanceIdHigh,
        uint maxChannels,
        uint activeChannels,
        string? address = null)
    {
        SessionId = sessionId;
        SessionEpoch = sessionEpoch;
        ClientInstanceIdLow = clientInstanceIdLow;
        ClientInstanceIdHigh = clientInstanceIdHigh;
        MaxChannels = maxChannels;
        ActiveChannels = activeChannels;
        // Null becomes an empty string, though default(CLinkSessionInfo) skips this constructor
        // and leaves Address null.
        Address = address ?? string.Empty;
    }

    public ulong SessionId { get; }

    public ulong SessionEpoch { get; }

    public ulong ClientInstanceIdLow { get; }

    public ulong ClientInstanceIdHigh { get; }

    public uint MaxChannels { get; }

    public uint ActiveChannels { get; }

    public string Address { get; }
}

public sealed class CLinkSession : IDisposable
{
    private readonly CLinkSessionSafeHandle handle;

    /// <summary>
    /// Info is set only here and never refreshed, so counts such as ActiveChannels reflect the
    /// moment the session was wrapped.
    /// </summary>
    internal CLinkSession(CLinkSessionSafeHandle handle, CLinkSessionInfo info)
    {
        this.handle = handle;
        Info = info;
    }

    public CLinkSessionInfo Info { get; }

    internal nint DangerousHandle => handle.DangerousGetHandle();

    /// <summary>
    /// Returns the native status instead of throwing, leaving a failed heartbeat for the caller to
    /// handle.
    /// </summary>
    public CLinkStatus Heartbeat()
    {
        EnsureNotDisposed();
        using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkSession));
        return NativeMethods.clink_session_heartbeat(lease.Handle);
    }

    public CLinkConnection OpenConnection(CLinkConnectionOptions? options = null)
    {
        CLinkExceptionHelpers.ThrowIfFailed(
            TryOpenConnection(options ?? new CLinkConnectionOptions(), out var connection, out _),
            nameof(NativeMethods.clink_connection_open_in_session));
        return connection!;
    }

    public CLinkStatus TryOpenConnection(
        CLinkConnectionOptions options,
        out CLinkConnection? connection,
        out CLinkChannelInfo channelInfo)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(options);

        using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkSession));
        var native = CLinkNativeConnectionOptions.Create();
        // Only the timeout is copied from the managed options; every other native field keeps what
        // Create set.
        native.TimeoutMs = options.TimeoutMs;
        var nativeInfo = CLinkNativeChannelInfo.Create();
        var status = NativeMethods.clink_connection_open_in_session(lease.Handle, ref native, out var nativeConnection, ref nativeInfo);
        if (status == CLinkStatus.Ok)
        {
            // Only on Ok does the native pointer change owners; AdoptConnection also converts
            // nativeInfo into the returned channelInfo.
            connection = CLinkNativeHandleOwnership.AdoptConnection(nativeConnection, nativeInfo, out channelInfo);
            return status;
        }

        // On failure, both out values are cleared and no native connection is adopted.
        channelInfo = default;
        connection = null;
        return status;
    }

    public void Dispose()
    {
        // Cancel must run first because it passes the live handle to native code, which is
        // impossible once the handle is disposed.
        CancelInFlightWaits();
        handle.Dispose();
    }

    private void EnsureNotDisposed()
    {
        if (handle.IsInvalid || handle.IsClosed) throw new ObjectDisposedException(nameof(CLinkSession));
    }

    private void CancelInFlightWaits()
    {
        var acquired = false;
        try
        {
            if (handle.IsInvalid || handle.IsClosed) return;
            // AddRef keeps the handle from being released during the native call. It sets acquired
            // only on success, and it throws ObjectDisposedException if the handle closed after
            // the check above, which the catch absorbs.
            handle.DangerousAddRef(ref acquired);
            NativeMethods.clink_session_cancel(handle.DangerousGetHandle());
        }
        catch (ObjectDisposedException) { return; }
        finally
        {
            if (acquired) handle.DangerousRelease();
        }
    }
}

using System.Text;
using LorraLia.CLink.Scaffolding;

namespace LorraLia.CLink;

public sealed partial class CLinkRuntime
{
    /// <summary>
    /// Returns the native status; listener is non-null only on Ok.
    /// </summary>
    public unsafe CLinkStatus TryOpenListener(CLinkListenerOptions options, out CLinkListener? listener)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(options);

        // The lease keeps the runtime handle from being released during the native call.
        using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkRuntime));
        // The address is UTF-8 with no terminator; its length travels in CLinkUtf8Span. The
        // pointer is valid only inside the fixed block, and an empty address pins to a null
        // pointer with length 0.
        var address = Encoding.UTF8.GetBytes(options.Address);
        fixed (byte* addressPointer = address)
        {
            var native = CLinkNativeListenerOptions.Create();
            native.Address = new CLinkUtf8Span { Data = addressPointer, Length = (ulong)address.Length };
            var status = NativeMethods.clink_listener_open_ex(lease.Handle, ref native, out var nativeListener);
            listener = status == CLinkStatus.Ok ? AdoptListener(nativeListener) : null;
            return status;
        }
    }

    public unsafe CLinkStatus TryOpenPeerListener(
        CLinkListenerOptions options,
        TimeSpan setupTimeout,
        CLinkConnectionOptions connectionOptions,
        out CLinkListener? listener)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(connectionOptions);

        using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkRuntime));
        var address = Encoding.UTF8.GetBytes(options.Address);
        fixed (byte* addressPointer = address)
        {
            var native = CLinkNativeListenerOptions.Create();
            native.Address = new CLinkUtf8Span { Data = addressPointer, Length = (ulong)address.Length };
            var nativeConnectionOptions = CLinkNativeConnectionOptions.Create();
            // Only TimeoutMs is copied from connectionOptions; setupTimeout is passed separately.
            nativeConnectionOptions.TimeoutMs = connectionOptions.TimeoutMs;
            var status = NativeMethods.clink_listener_open_peer(
                lease.Handle,
                ref native,
                CLinkTimeout.ToNativeMilliseconds(setupTimeout),
                ref nativeConnectionOptions,
                out var nativeListener);
            listener = status == CLinkStatus.Ok ? AdoptListener(nativeListener) : null;
            return status;
        }
    }

    /// <summary>
    /// No timeout selects clink_session_open; TryOpenSessionWait passes one and selects
    /// clink_session_open_wait.
    /// </summary>
    public CLinkStatus TryOpenSession(
        CLinkSessionOptions options,
        out CLinkSession? session,
        out CLinkSessionInfo sessionInfo)
        => TryOpenSessionCore(options, null, out session, out sessionInfo);

    public CLinkStatus TryOpenSessionWait(
        CLinkSessionOptions options,
        TimeSpan timeout,
        out CLinkSession? session,
        out CLinkSessionInfo sessionInfo)
        => TryOpenSessionCore(options, CLinkTimeout.ToNativeMilliseconds(timeout), out session, out sessionInfo);

    public unsafe CLinkStatus TryOpenConnectionWait(
        CLinkSessionOptions options,
        TimeSpan setupTimeout,
        CLinkConnectionOptions connectionOptions,
        out CLinkConnection? connection,
        out CLinkChannelInfo channelInfo)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(connectionOptions);

        using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkRuntime));
        var address = Encoding.UTF8.GetBytes(options.Address);
        fixed (byte* addressPointer = address)
        {
            var native = CreateNativeSessionOptions(options, addressPointer, address.Length);
            var nativeConnectionOptions = CLinkNativeConnectionOptions.Create();
            nativeConnectionOptions.TimeoutMs = connectionOptions.TimeoutMs;
            // Created before the call so native fills a fresh struct, which AdoptConnection turns
            // into channelInfo.
            var info = CLinkNativeChannelInfo.Create();
            var status = NativeMethods.clink_connection_open_wait(
                lease.Handle,
                ref native,
                CLinkTimeout.ToNativeMilliseconds(setupTimeout),
                ref nativeConnectionOptions,
                out var nativeConnection,
                ref info);
            if (status == CLinkStatus.Ok)
            {
                connection = CLinkNativeHandleOwnership.AdoptConnection(nativeConnection, info, out channelInfo);
                return status;
            }

            channelInfo = default;
            connection = null;
            return status;
        }
    }

    private unsafe CLinkStatus TryOpenSessionCore(
        CLinkSessionOptions options,
        uint? timeoutMs,
        out CLinkSession? session,
        out CLinkSessionInfo sessionInfo)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(options);

        using var lease = new CLinkSafeHandleLease(handle, nameof(CLinkRuntime));
        var address = Encoding.UTF8.GetBytes(options.Address);
        fixed (byte* addressPointer = address)
        {
            var native = CreateNativeSessionOptions(options, addressPointer, address.Length);
            var info = CLinkNativeSessionInfo.Create();
            // Used only when status is Ok, where the handle is adopted into the returned session.
            nint nativeSession;
            var status = timeoutMs is null
                ? NativeMethods.clink_session_open(lease.Handle, ref native, out nativeSession, ref info)
                : NativeMethods.clink_session_open_wait(lease.Handle, ref native, timeoutMs.Value, out nativeSession, ref info);
            if (status == CLinkStatus.Ok)
            {
                session = CLinkNativeHandleOwnership.AdoptSession(nativeSession, info, out sessionInfo);
                return status;
            }

            sessionInfo = default;
            session = null;
            return status;
        }
    }

    private static CLinkListener AdoptListener(nint nativeListener)
        => CLinkNativeHandleOwnership.AdoptListener(nativeListener, safeHandle => new CLinkListener(safeHandle));

    /// <summary>
    /// The returned struct points into the caller's pinned address buffer and stays valid only
    /// while that buffer is pinned.
    /// </summary>
    private static unsafe CLinkNativeSessionOptions CreateNativeSessionOptions(
        CLinkSessionOptions options,
        byte* address,
        int addressLength)
    {
        var native = CLinkNativeSessionOptions.Create();
        native.Address = new CLinkUtf8Span { Data = address, Length = (ulong)addressLength };
        native.ClientInstanceIdLow = options.ClientInstanceIdLow;
        native.ClientInstanceIdHigh = options.ClientInstanceIdHigh;
        native.LeaseTimeoutMs = options.LeaseTimeoutMs;
        return native;
    }
}

/*
 * Wraps a native connection handle so managed code can send and receive whole byte messages,
 * either failing fast or waiting up to a timeout. Every native call takes a temporary reference on
 * the SafeHandle and drops it in a finally block, so disposing on another thread cannot free the
 * native connection while a call is still running. CLinkConnectionLease instead keeps one
 * reference until it is disposed and reuses the raw pointer for many calls. The scoped send and
 * receive paths pass native memory to writer or reader objects through thread-static slots and
 * cdecl callbacks. The extension methods build typed values and strings on top of SendWait and
 * ReceiveWait, turning failed statuses into exceptions.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using LorraLia.CLink.Scaffolding;

namespace LorraLia.CLink;

public sealed class CLinkConnection : IDisposable
{
    /// <summary>
    /// Owns the native connection; its reference count, not this object, decides when the native
    /// resource is actually released.
    /// </summary>
    private readonly CLinkConnectionSafeHandle handle;

    /// <summary>
    /// With this constructor ChannelInfo is the default struct, so every id and the packet size
    /// read as zero.
    /// </summary>
    internal CLinkConnection(CLinkConnectionSafeHandle handle)
        : this(handle, default(CLinkChannelInfo))
    {
    }

    internal CLinkConnection(CLinkConnectionSafeHandle handle, CLinkChannelInfo channelInfo)
    {
        this.handle = handle;
        ChannelInfo = channelInfo;
    }

    public CLinkChannelInfo ChannelInfo { get; }

    /// <summary>
    /// Returns the raw pointer without adding a reference, so the caller must keep this connection
    /// undisposed for as long as it uses the value.
    /// </summary>
    internal IntPtr DangerousHandle => handle.DangerousGetHandle();

    /// <summary>
    /// The reference added here is owned by the returned lease and is dropped only when the lease
    /// is disposed; until then the native connection stays alive even if this object is disposed.
    /// </summary>
    internal CLinkConnectionLease DangerousAddRefLease()
    {
        var connection = DangerousAddRefConnection(out var addRef);
        return new CLinkConnectionLease(handle, connection, addRef);
    }

    /// <summary>
    /// Attaches the native connection to a new native RPC session and returns that session's
    /// pointer, or zero if nothing was attached.
    /// </summary>
    internal unsafe CLinkStatus AttachNativeRpc(
        in CLinkNativeRpcSessionOptions options,
        out IntPtr rpcSession)
    {
        bool addRef = false;
        rpcSession = IntPtr.Zero;
        try
        {
            var connection = DangerousAddRefConnection(out addRef);
            var status = NativeMethods.clink_rpc_session_attach_connection(
                connection,
                in options,
                out rpcSession);
            // Only a successful attach marks the handle as transferred; on any other status the
            // handle keeps its normal ownership.
            if (status == CLinkStatus.Ok)
            {
                handle.MarkTransferred();
            }

            return status;
        }
        finally
        {
            // addRef is true only if DangerousAddRef succeeded; when EnsureNotDisposed throws
            // first it stays false, so no reference is released that was never taken.
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Non-blocking send of the whole span as one message; the status is returned as is and is not
    /// turned into an exception.
    /// </summary>
    public unsafe CLinkStatus TrySend(ReadOnlySpan<byte> payload)
    {
        bool addRef = false;
        try
        {
            var connection = DangerousAddRefConnection(out addRef);
            // The payload stays pinned only until the native call returns.
            fixed (byte* payloadPointer = &payload.GetPinnableReference())
            {
                return NativeMethods.clink_connection_send_try(
                    connection,
                    (IntPtr)payloadPointer,
                    (ulong)payload.Length);
            }
        }
        finally
        {
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Same as TrySend, but the native side may wait until the timeout, which is converted to
    /// native milliseconds by CLinkTimeout.
    /// </summary>
    public unsafe CLinkStatus SendWait(ReadOnlySpan<byte> payload, TimeSpan timeout)
    {
        bool addRef = false;
        try
        {
            var connection = DangerousAddRefConnection(out addRef);
            fixed (byte* payloadPointer = &payload.GetPinnableReference())
            {
                return NativeMethods.clink_connection_send_wait(
                    connection,
                    (IntPtr)payloadPointer,
                    (ulong)payload.Length,
                    CLinkTimeout.ToNativeMilliseconds(timeout));
            }
        }
        finally
        {
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Non-blocking receive into buffer, whose length is passed as the capacity; receivedLength
    /// reports how many bytes the native side wrote or needed.
    /// </summary>
    public unsafe CLinkStatus TryReceive(Span<byte> buffer, out ulong receivedLength)
    {
        bool addRef = false;
        try
        {
            var connection = DangerousAddRefConnection(out addRef);
            fixed (byte* bufferPointer = &buffer.GetPinnableReference())
            {
                return NativeMethods.clink_connection_recv_try(
                    connection,
                    (IntPtr)bufferPointer,
                    (ulong)buffer.Length,
                    out receivedLength);
            }
        }
        finally
        {
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Scoped send under a temporary reference, passing the raw pointer to the lease's static
    /// helper so both code paths share one implementation.
    /// </summary>
    internal CLinkStatus TrySendScoped(ulong payloadLength, ICLinkScopedMessageWriter writer)
    {
        bool addRef = false;
        try
        {
            var connection = DangerousAddRefConnection(out addRef);
            return CLinkConnectionLease.TrySendScoped(connection, payloadLength, writer);
        }
        finally
        {
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Scoped receive under a temporary reference, mirroring TrySendScoped.
    /// </summary>
    internal CLinkStatus TryReceiveScoped(ICLinkScopedMessageReader reader, out ulong receivedLength)
    {
        bool addRef = false;
        try
        {
            var connection = DangerousAddRefConnection(out addRef);
            return CLinkConnectionLease.TryReceiveScoped(connection, reader, out receivedLength);
        }
        finally
        {
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Blocking form of TryReceive that may wait until the converted timeout.
    /// </summary>
    public unsafe CLinkStatus ReceiveWait(Span<byte> buffer, out ulong receivedLength, TimeSpan timeout)
    {
        bool addRef = false;
        try
        {
            var connection = DangerousAddRefConnection(out addRef);
            fixed (byte* bufferPointer = &buffer.GetPinnableReference())
            {
                return NativeMethods.clink_connection_recv_wait(
                    connection,
                    (IntPtr)bufferPointer,
                    (ulong)buffer.Length,
                    out receivedLength,
                    CLinkTimeout.ToNativeMilliseconds(timeout));
            }
        }
        finally
        {
            if (addRef)
            {
                handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Waits are cancelled before the handle is disposed so that calls blocked in native code on
    /// other threads return. Because those calls hold references, the SafeHandle delays the real
    /// release until they finish.
    /// </summary>
    public void Dispose()
    {
        CancelInFlightWaits();
        handle.Dispose();
    }

    /// <summary>
    /// IsInvalid covers a handle that never held a native pointer, and IsClosed covers one that was
    /// already disposed; both count as disposed.
    /// </summary>
    private void EnsureNotDisposed()
    {
        if (handle.IsInvalid || handle.IsClosed)
        {
            throw new ObjectDisposedException(nameof(CLinkConnection));
        }
    }

    /// <summary>
    /// The disposed check runs before the reference is taken. If another thread closes the handle
    /// in between, DangerousAddRef throws ObjectDisposedException and leaves addRef false.
    /// </summary>
    private IntPtr DangerousAddRefConnection(out bool addRef)
    {
        EnsureNotDisposed();
        addRef = false;
        handle.DangerousAddRef(ref addRef);
        return handle.DangerousGetHandle();
    }

    /// <summary>
    /// Never throws for a disposed handle. The early return covers a repeated Dispose, and the
    /// catch covers a close that races with the check.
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
            NativeMethods.clink_connection_cancel(handle.DangerousGetHandle());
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

internal sealed partial class CLinkConnectionLease : IDisposable
{
    /// <summary>
    /// Each thread has its own slot. A callback can see a writer, reader or exception only if
    /// native code invokes it on the thread that set the value.
    /// </summary>
    [ThreadStatic]
    private static ICLinkScopedMessageWriter? currentWriter;

    [ThreadStatic]
    private static ICLinkScopedMessageReader? currentReader;

    /// <summary>
    /// Exceptions must not cross back into native code, so the callbacks store them here and return
    /// InternalError instead.
    /// </summary>
    [ThreadStatic]
    private static Exception? currentCallbackException;

    /// <summary>
    /// Cleared to null on Dispose along with the pointer, so a disposed lease holds no reference to
    /// the handle.
    /// </summary>
    private CLinkConnectionSafeHandle? handle;
    private IntPtr connection;
    /// <summary>
    /// True while this lease owns a reference that it still has to release.
    /// </summary>
    private bool addRef;

    public CLinkConnectionLease(
        CLinkConnectionSafeHandle handle,
        IntPtr connection,
        bool addRef)
    {
        this.handle = handle;
        this.connection = connection;
        this.addRef = addRef;
    }

    /// <summary>
    /// Adds no reference and does no disposed check per call; it relies on the reference the lease
    /// already holds.
    /// </summary>
    public unsafe CLinkStatus TrySend(ReadOnlySpan<byte> payload)
    {
        fixed (byte* pointer = &payload.GetPinnableReference())
        {
            return NativeMethods.clink_connection_send_try(
                connection,
                (IntPtr)pointer,
                (ulong)payload.Length);
        }
    }

    public unsafe CLinkStatus TryReceive(Span<byte> buffer, out ulong receivedLength)
    {
        fixed (byte* pointer = &buffer.GetPinnableReference())
        {
            return NativeMethods.clink_connection_recv_try(
                connection,
                (IntPtr)pointer,
                (ulong)buffer.Length,
                out receivedLength);
        }
    }

    public CLinkStatus TrySendScoped(
        ulong payloadLength,
        ICLinkScopedMessageWriter writer)
    {
        return TrySendScoped(connection, payloadLength, writer);
    }

    /// <summary>
    /// The native side calls handler with the payload pointer, its capacity and user.
    /// </summary>
    public unsafe CLinkStatus TrySendScoped(
        ulong payloadLength,
        delegate* unmanaged[Cdecl]<IntPtr, ulong, IntPtr, CLinkStatus> handler,
        IntPtr user)
    {
        return TrySendScoped(connection, payloadLength, handler, user);
    }

    public CLinkStatus TryReceiveScoped(
        ICLinkScopedMessageReader reader,
        out ulong receivedLength)
    {
        return TryReceiveScoped(connection, reader, out receivedLength);
    }

    internal static unsafe CLinkStatus TrySendScoped(
        IntPtr connection,
        ulong payloadLength,
        delegate* unmanaged[Cdecl]<IntPtr, ulong, IntPtr, CLinkStatus> handler,
        IntPtr user)
    {
        return NativeMethods.clink_connection_send_handle_try(
            connection,
            payloadLength,
            handler,
            user);
    }

    /// <summary>
    /// Releases the owned reference once; a second Dispose sees addRef false and only clears the
    /// fields again. When addRef is true the handle was set by the constructor, so it is not null
    /// here.
    /// </summary>
    public void Dispose()
    {
        if (addRef)
        {
            handle!.DangerousRelease();
            addRef = false;
        }
        handle = null;
        connection = IntPtr.Zero;
    }

    /// <summary>
    /// Callable from native code with the cdecl convention. The catch-all keeps any managed
    /// exception from unwinding into the native caller.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe CLinkStatus ScopedSendCallback(
        IntPtr payload,
        ulong payloadCapacity,
        IntPtr user)
    {
        try
        {
            var writer = currentWriter;
            if (writer is null)
            {
                return CLinkStatus.InvalidArgument;
            }
            // A span length is an int, so a capacity above int.MaxValue cannot be wrapped and is
            // reported as MessageTooLarge.
            if (payloadCapacity > int.MaxValue)
            {
                return CLinkStatus.MessageTooLarge;
            }
            // Zero capacity uses Span.Empty, so the native pointer is not wrapped at all.
            var span = payloadCapacity == 0
                ? Span<byte>.Empty
                : new Span<byte>((void*)payload, checked((int)payloadCapacity));
            // The writer's status becomes the callback's return value to the native sender.
            return writer.Write(span);
        }
        catch (Exception exception)
        {
            currentCallbackException = exception;
            return CLinkStatus.InternalError;
        }
    }

    /// <summary>
    /// Mirrors ScopedSendCallback for receiving, giving the reader a read-only view of the native
    /// payload.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe CLinkStatus ScopedReceiveCallback(
        IntPtr payload,
        ulong payloadLength,
        IntPtr user)
    {
        try
        {
            var reader = currentReader;
            if (reader is null)
            {
                return CLinkStatus.InvalidArgument;
            }
            if (payloadLength > int.MaxValue)
            {
                return CLinkStatus.MessageTooLarge;
            }
            var span = payloadLength == 0
                ? ReadOnlySpan<byte>.Empty
                : new ReadOnlySpan<byte>((void*)payload, checked((int)payloadLength));
            return reader.Read(span);
        }
        catch (Exception exception)
        {
            currentCallbackException = exception;
            return CLinkStatus.InternalError;
        }
    }

    /// <summary>
    /// Wraps the stored callback exception as the inner exception of an InvalidOperationException.
    /// </summary>
    private static void ThrowCallbackExceptionIfNeeded()
    {
        if (currentCallbackException is not null)
        {
            throw new InvalidOperationException(
                "CLink scoped message callback failed.",
                currentCallbackException);
        }
    }
}

/// <summary>
/// Throwing convenience wrappers over SendWait and ReceiveWait, each of which sends or expects
/// exactly one message.
/// </summary>
public static class CLinkConnectionExtensions
{
    /// <summary>
    /// 64 * 1024 = 65,536 bytes, which is both the default ReadString buffer size and its upper
    /// limit.
    /// </summary>
    private const int DefaultMaxStringBytes = 64 * 1024;

    /// <summary>
    /// Sends the value's raw in-memory bytes as one message, such as 4 bytes for an int, in this
    /// machine's layout and byte order, so both ends must agree on both.
    /// </summary>
    public static void Write<T>(this CLinkConnection connection, in T value, TimeSpan timeout)
        where T : unmanaged
    {
        ArgumentNullException.ThrowIfNull(connection);
        // A one-element stack buffer avoids a heap allocation, and AsBytes views it as sizeof(T)
        // bytes.
        ReadOnlySpan<T> source = stackalloc T[1] { value };
        var bytes = MemoryMarshal.AsBytes(source);
        CLinkExceptionHelpers.ThrowIfFailed(connection.SendWait(bytes, timeout), "CLink write");
    }

    /// <summary>
    /// Receives one message into a stack buffer of exactly sizeof(T) bytes and reinterprets it as
    /// T.
    /// </summary>
    public static T Read<T>(this CLinkConnection connection, TimeSpan timeout)
        where T : unmanaged
    {
        ArgumentNullException.ThrowIfNull(connection);
        Span<T> target = stackalloc T[1];
        var bytes = MemoryMarshal.AsBytes(target);
        var status = connection.ReceiveWait(bytes, out var receivedLength, timeout);
        CLinkExceptionHelpers.ThrowIfFailed(status, "CLink read");

        // A message of any other length is rejected. For example, reading a long expects 8 bytes,
        // so a 4-byte message throws InvalidDataException.
        var expectedLength = Unsafe.SizeOf<T>();
        if (receivedLength != (ulong)expectedLength)
        {
            throw new InvalidDataException(
                $"CLink read expected {expectedLength} bytes for {typeof(T).Name}, but received {receivedLength} bytes.");
        }

        return target[0];
    }

    /// <summary>
    /// The whole message is the encoded string with no length prefix, so the reader must use the
    /// same encoding. An empty string sends a zero-length message.
    /// </summary>
    public static void WriteString(
        this CLinkConnection connection,
        string value,
        TimeSpan timeout,
        Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(value);

        // Encoding.UTF8.GetBytes writes no byte-order mark, so the message contains only the
        // string's bytes.
        encoding ??= Encoding.UTF8;
        var bytes = encoding.GetBytes(value);
        CLinkExceptionHelpers.ThrowIfFailed(
            connection.SendWait(bytes, timeout),
            "CLink string write");
    }

    /// <summary>
    /// Receives one message of at most maxByteCount bytes and decodes it. Zero or negative limits
    /// throw before anything is received.
    /// </summary>
    public static string ReadString(
        this CLinkConnection connection,
        TimeSpan timeout,
        int maxByteCount = DefaultMaxStringBytes,
        Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxByteCount);

        encoding ??= Encoding.UTF8;
        // The buffer is allocated at the full limit on every call, so the default limit costs 64
        // KiB per read.
        var buffer = new byte[maxByteCount];
        var status = connection.ReceiveWait(buffer, out var receivedLength, timeout);
        // For this status receivedLength carries the size the message required, which is reported
        // in the exception.
        if (status == CLinkStatus.BufferTooSmall)
        {
            throw new InvalidOperationException(
                $"CLink string read exceeded the {maxByteCount} byte limit; required {receivedLength} bytes.");
        }
        CLinkExceptionHelpers.ThrowIfFailed(status, "CLink string read");

        // Only the received bytes are decoded, not the whole buffer.
        return encoding.GetString(buffer, 0, checked((int)receivedLength));
    }
}

/*
 * Wraps a native runtime and opens listeners, sessions and connections from it. GetVersion and
 * Create call the native library directly, and Create hands the new pointer to the ownership
 * helper before any wrapper exists. Each Open method calls its Try counterpart and passes the
 * status to ThrowIfFailed with the native function's name. It then returns the out value with the
 * null-forgiving operator, which relies on ThrowIfFailed not returning on failure. Disposing the
 * runtime disposes its safe handle.
 */
using LorraLia.CLink.Scaffolding;

namespace LorraLia.CLink;

public sealed partial class CLinkRuntime : IDisposable
{
    private readonly CLinkRuntimeSafeHandle handle;

    private CLinkRuntime(CLinkRuntimeSafeHandle handle) => this.handle = handle;

    /// <summary>
    /// DangerousGetHandle takes no reference count, so whoever uses this pointer must keep the
    /// runtime undisposed meanwhile.
    /// </summary>
    internal nint DangerousHandle => handle.DangerousGetHandle();

    public static CLinkVersion GetVersion()
    {
        // The struct is prepared by Create and passed by ref, so the native call fills it in
        // place.
        var version = CLinkNativeVersion.Create();
        CLinkExceptionHelpers.ThrowIfFailed(
            NativeMethods.clink_get_version(ref version),
            nameof(NativeMethods.clink_get_version));
        return new CLinkVersion(version.AbiVersion, version.Major, version.Minor, version.Patch);
    }

    public static CLinkRuntime Create()
    {
        var status = NativeMethods.clink_runtime_create(out var native);
        CLinkExceptionHelpers.ThrowIfFailed(status, nameof(NativeMethods.clink_runtime_create));
        // AdoptRuntime receives the raw pointer plus a factory that builds the wrapper around the
        // resulting safe handle.
        return CLinkNativeHandleOwnership.AdoptRuntime(native, safeHandle => new CLinkRuntime(safeHandle));
    }

    public CLinkListener OpenListener(CLinkListenerOptions options)
    {
        CLinkExceptionHelpers.ThrowIfFailed(
            TryOpenListener(options, out var listener),
            nameof(NativeMethods.clink_listener_open_ex));
        return listener!;
    }

    public CLinkListener OpenPeerListener(
        CLinkListenerOptions options,
        TimeSpan setupTimeout,
        CLinkConnectionOptions? connectionOptions = null)
    {
        CLinkExceptionHelpers.ThrowIfFailed(
            TryOpenPeerListener(options, setupTimeout, connectionOptions ?? new CLinkConnectionOptions(), out var listener),
            nameof(NativeMethods.clink_listener_open_peer));
        return listener!;
    }

    public CLinkSession OpenSession(CLinkSessionOptions options)
    {
        CLinkExceptionHelpers.ThrowIfFailed(
            TryOpenSession(options, out var session, out _),
            nameof(NativeMethods.clink_session_open));
        return session!;
    }

    public CLinkSession OpenSessionWait(CLinkSessionOptions options, TimeSpan timeout)
    {
        CLinkExceptionHelpers.ThrowIfFailed(
            TryOpenSessionWait(options, timeout, out var session, out _),
            nameof(NativeMethods.clink_session_open_wait));
        return session!;
    }

    public CLinkConnection OpenConnectionWait(
        CLinkSessionOptions options,
        TimeSpan setupTimeout,
        CLinkConnectionOptions? connectionOptions = null)
    {
        CLinkExceptionHelpers.ThrowIfFailed(
            TryOpenConnectionWait(
                options,
                setupTimeout,
                connectionOptions ?? new CLinkConnectionOptions(),
                out var connection,
                out _),
            nameof(NativeMethods.clink_connection_open_wait));
        return connection!;
    }

    public void Dispose() => handle.Dispose();

    private void EnsureNotDisposed()
    {
        // An invalid handle and a closed one both count as disposed.
        if (handle.IsInvalid || handle.IsClosed) throw new ObjectDisposedException(nameof(CLinkRuntime));
    }
}

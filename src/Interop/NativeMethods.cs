/*
 * Declares the managed bindings to the native clink library: each method is an extern the runtime
 * resolves by exact export name and calls with the Cdecl convention. Native objects come back as
 * opaque pointer-sized handles through out parameters and are passed into later calls. The runtime
 * handle from clink_runtime_create feeds the listener, session and plain connection openers; RPC
 * sessions attach to a connection handle; the gRPC openers take only an address and option
 * structs. Apart from clink_rpc_frame_get_size, every binding returns a CLinkStatus and delivers
 * data through ref, in or out arguments, and no managed state is kept here.
 */
using System.Runtime.InteropServices;

namespace LorraLia.CLink.Interop;

/// <summary>
/// Holding only extern declarations, the class has no instances and tracks no handles, so whoever
/// receives a handle from an open or create entry point is responsible for passing it to the
/// matching close or destroy entry point later.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Every declaration shares this bare name, which the runtime expands with its usual platform
    /// probing (for example clink.dll, libclink.so or libclink.dylib), so renaming the native
    /// binary means changing only this constant.
    /// </summary>
    private const string LibraryName = "clink";

    /// <summary>
    /// ExactSpelling stops the marshaller from also trying A- or W-suffixed names, so the native
    /// export must match EntryPoint character for character. The struct goes by ref, so the native
    /// side gets a pointer to the caller's variable and writes its result there.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_get_version", ExactSpelling = true)]
    internal static extern CLinkStatus clink_get_version(ref CLinkNativeVersion version);

    /// <summary>
    /// The out nint receives the runtime handle that the listener, session and connection openers
    /// below take as their first argument.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_runtime_create", ExactSpelling = true)]
    internal static extern CLinkStatus clink_runtime_create(out nint runtime);

    /// <summary>
    /// The handle is passed by value, so the caller's variable still holds the old value after this
    /// returns and must be cleared by the caller if it is tested later.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_runtime_destroy", ExactSpelling = true)]
    internal static extern CLinkStatus clink_runtime_destroy(nint runtime);

    /// <summary>
    /// The address goes by reference, so the native side sees a pointer to the caller's
    /// CLinkUtf8Span; any memory that struct points into must stay fixed until the call returns,
    /// since the marshaller neither copies nor pins it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_open", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_open(nint runtime, ref CLinkUtf8Span address, out nint listener);

    /// <summary>
    /// Same result as clink_listener_open, but configured from a CLinkNativeListenerOptions struct
    /// instead of a bare address span.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_open_ex", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_open_ex(nint runtime, ref CLinkNativeListenerOptions options, out nint listener);

    /// <summary>
    /// Adds a setup timeout in milliseconds and a connection options struct to the listener
    /// options; both structs go by reference.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_open_peer", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_open_peer(
        nint runtime,
        ref CLinkNativeListenerOptions options,
        uint setupTimeoutMs,
        ref CLinkNativeConnectionOptions connectionOptions,
        out nint listener);

    /// <summary>
    /// Non-blocking accept with no timeout argument: the connection handle arrives through out
    /// while acceptResult is filled in place. Callers must check the status before using the out
    /// handle, because the signature gives no other sign that a connection was produced.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_accept_try", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_accept_try(nint listener, out nint connection, ref CLinkNativeAcceptResult acceptResult);

    /// <summary>
    /// Blocking variant with a millisecond timeout. Like every _wait binding here it lacks
    /// SuppressGCTransition, so the thread enters preemptive mode and the GC can proceed while it
    /// blocks.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_accept_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_accept_wait(nint listener, uint timeoutMs, out nint connection, ref CLinkNativeAcceptResult acceptResult);

    /// <summary>
    /// Has exactly the same parameter list as clink_listener_accept_wait but binds to its own
    /// export, so the two cannot be swapped without changing which native function runs.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_accept_connection_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_accept_connection_wait(
        nint listener,
        uint timeoutMs,
        out nint connection,
        ref CLinkNativeAcceptResult acceptResult);

    /// <summary>
    /// Accepts a session rather than a connection; the session handle comes back through out and
    /// the info struct is filled in place.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_accept_session_try", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_accept_session_try(nint listener, out nint session, ref CLinkNativeSessionInfo sessionInfo);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_accept_session_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_accept_session_wait(
        nint listener,
        uint timeoutMs,
        out nint session,
        ref CLinkNativeSessionInfo sessionInfo);

    /// <summary>
    /// Takes the listener handle by value; ordering relative to clink_listener_cancel is not
    /// enforced at this layer.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_close", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_close(nint listener);

    /// <summary>
    /// Separate from clink_listener_close, with the same handle-by-value shape; any rule about
    /// calling one before the other belongs to the native side.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_listener_cancel", ExactSpelling = true)]
    internal static extern CLinkStatus clink_listener_cancel(nint listener);

    /// <summary>
    /// Opens a session from the runtime handle and an options struct, returning the handle through
    /// out and filling sessionInfo in place.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_session_open", ExactSpelling = true)]
    internal static extern CLinkStatus clink_session_open(
        nint runtime,
        ref CLinkNativeSessionOptions options,
        out nint session,
        ref CLinkNativeSessionInfo sessionInfo);

    /// <summary>
    /// Blocking counterpart of clink_session_open; the timeout sits between options and outputs,
    /// and because arguments are matched by position this order must mirror the native export
    /// exactly.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_session_open_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_session_open_wait(
        nint runtime,
        ref CLinkNativeSessionOptions options,
        uint timeoutMs,
        out nint session,
        ref CLinkNativeSessionInfo sessionInfo);

    /// <summary>
    /// Takes only the session handle and returns nothing but a status.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_session_heartbeat", ExactSpelling = true)]
    internal static extern CLinkStatus clink_session_heartbeat(nint session);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_session_cancel", ExactSpelling = true)]
    internal static extern CLinkStatus clink_session_cancel(nint session);

    /// <summary>
    /// buffer is a raw address and bufferCapacity its size in bytes; the marshaller cannot check
    /// that the capacity matches the memory behind buffer, so an overstated capacity lets native
    /// code write past it. requiredLength reports the needed length through out.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_session_get_address", ExactSpelling = true)]
    internal static extern CLinkStatus clink_session_get_address(nint session, nint buffer, ulong bufferCapacity, out ulong requiredLength);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_session_close", ExactSpelling = true)]
    internal static extern CLinkStatus clink_session_close(nint session);

    /// <summary>
    /// Opens a connection directly from the runtime handle and a UTF-8 address span, without a
    /// session handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_open", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_open(nint runtime, ref CLinkUtf8Span address, out nint connection);

    /// <summary>
    /// Takes both session and connection options plus a setup timeout, and fills a
    /// CLinkNativeChannelInfo alongside the connection handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_open_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_open_wait(
        nint runtime,
        ref CLinkNativeSessionOptions sessionOptions,
        uint setupTimeoutMs,
        ref CLinkNativeConnectionOptions connectionOptions,
        out nint connection,
        ref CLinkNativeChannelInfo channelInfo);

    /// <summary>
    /// Opens a connection inside an existing session handle rather than from the runtime.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_open_in_session", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_open_in_session(
        nint session,
        ref CLinkNativeConnectionOptions options,
        out nint connection,
        ref CLinkNativeChannelInfo channelInfo);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_close", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_close(nint connection);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_cancel", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_cancel(nint connection);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_get_address", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_get_address(nint connection, nint buffer, ulong bufferCapacity, out ulong requiredLength);

    /// <summary>
    /// Fills the caller's CLinkNativeChannelInfo in place for an already-open connection.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_get_info", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_get_info(nint connection, ref CLinkNativeChannelInfo channelInfo);

    /// <summary>
    /// handler is a Cdecl unmanaged function pointer, which C# produces only from the address of a
    /// static method marked UnmanagedCallersOnly; such a method must not let an exception escape,
    /// since no managed frame exists to catch it and the process terminates. user is an opaque
    /// pointer-sized word matching the handler's third parameter type; if a GCHandle carries a
    /// managed object through it, that handle must stay allocated while the handler can run.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_send_handle_try", ExactSpelling = true)]
    internal static unsafe extern CLinkStatus clink_connection_send_handle_try(
        nint connection,
        ulong payloadLength,
        delegate* unmanaged[Cdecl]<nint, ulong, nint, CLinkStatus> handler,
        nint user);

    /// <summary>
    /// Same handler shape as clink_connection_send_handle_try, with the received byte count
    /// returned through out instead of a payload length passed in.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_recv_handle_try", ExactSpelling = true)]
    internal static unsafe extern CLinkStatus clink_connection_recv_handle_try(
        nint connection,
        delegate* unmanaged[Cdecl]<nint, ulong, nint, CLinkStatus> handler,
        nint user,
        out ulong receivedLength);

    /// <summary>
    /// SuppressGCTransition skips the switch to preemptive GC mode, making the call cheaper but
    /// requiring the native function to return quickly, never block, never call back into managed
    /// code and never throw; no GC can complete while it runs. payload is a raw address the
    /// marshaller does not pin.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_send_try", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static extern CLinkStatus clink_connection_send_try(nint connection, nint payload, ulong payloadLength);

    /// <summary>
    /// The blocking send is declared without SuppressGCTransition, so a long wait does not stall
    /// the GC; the timeout comes last, after the payload and its length.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_send_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_send_wait(nint connection, nint payload, ulong payloadLength, uint timeoutMs);

    /// <summary>
    /// Non-blocking receive into a caller-owned buffer; receivedLength comes back through out, and
    /// the SuppressGCTransition rules described for clink_connection_send_try apply here too.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_recv_try", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static extern CLinkStatus clink_connection_recv_try(nint connection, nint buffer, ulong bufferCapacity, out ulong receivedLength);

    /// <summary>
    /// Note the order: receivedLength precedes timeoutMs here, whereas the listener accept waits
    /// put the timeout second; positional marshalling means any mismatch with the native export
    /// silently swaps arguments.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_connection_recv_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_connection_recv_wait(nint connection, nint buffer, ulong bufferCapacity, out ulong receivedLength, uint timeoutMs);

    /// <summary>
    /// The only binding here that returns a plain value instead of a CLinkStatus, so a failure
    /// cannot be reported separately from the size. Both input and output are uint, so sizes beyond
    /// uint.MaxValue bytes cannot be expressed at this boundary.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_frame_get_size", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static extern uint clink_rpc_frame_get_size(uint payloadLength);

    /// <summary>
    /// target is an unmanaged byte pointer, so callers write from a fixed block, stackalloc or
    /// native memory and pass the bytes available there as targetCapacity. The header goes by
    /// readonly reference, so the native side receives a pointer to it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_frame_write_header", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_frame_write_header(
        byte* target,
        ulong targetCapacity,
        in CLinkNativeRpcFrameHeader header);

    /// <summary>
    /// Writes header and payload together; unlike the other writers, no length accompanies payload
    /// in this signature.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_frame_write", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_frame_write(
        byte* target,
        ulong targetCapacity,
        in CLinkNativeRpcFrameHeader header,
        byte* payload);

    /// <summary>
    /// Returns the header by value through out, and the payload as a raw pointer plus length. No
    /// managed object owns that pointer, so its lifetime is set by the native side, not by the GC.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_frame_decode", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_frame_decode(
        byte* source,
        ulong sourceLength,
        out CLinkNativeRpcFrameHeader header,
        out byte* payload,
        out ulong payloadLength);

    /// <summary>
    /// Same parameters and outputs as clink_rpc_frame_decode but a separate export, so results from
    /// one cannot be assumed identical to the other.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_frame_dispatch", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_frame_dispatch(
        byte* source,
        ulong sourceLength,
        out CLinkNativeRpcFrameHeader header,
        out byte* payload,
        out ulong payloadLength);

    /// <summary>
    /// profileDataLength is a ushort, so at most 65535 bytes of profile data can be passed; for
    /// example a 70000-byte profile cannot be expressed here. written reports the bytes produced in
    /// target.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_payload_handshake_write", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_payload_handshake_write(
        byte* target,
        ulong targetCapacity,
        uint maxPhysicalFrameBytes,
        uint maxPayloadBytes,
        ulong profileId,
        uint profileVersion,
        byte* profileData,
        ushort profileDataLength,
        out ulong written);

    /// <summary>
    /// The profile data length comes back as a ulong although the write side takes a ushort, so
    /// callers narrowing it back must handle the wider type.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_payload_handshake_read", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_payload_handshake_read(
        byte* source,
        ulong sourceLength,
        out CLinkNativeRpcHandshake handshake,
        out byte* profileData,
        out ulong profileDataLength);

    /// <summary>
    /// Message length is a uint here, far wider than the handshake's ushort profile length; written
    /// reports the bytes produced.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_payload_error_write", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_payload_error_write(
        byte* target,
        ulong targetCapacity,
        int statusCode,
        byte* message,
        uint messageLength,
        out ulong written);

    /// <summary>
    /// Returns the error payload by value and the message as a raw pointer plus ulong length.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_payload_error_read", ExactSpelling = true)]
    [SuppressGCTransition]
    internal static unsafe extern CLinkStatus clink_rpc_payload_error_read(
        byte* source,
        ulong sourceLength,
        out CLinkNativeRpcErrorPayload error,
        out byte* message,
        out ulong messageLength);

    /// <summary>
    /// The options struct goes by ref so the native side writes into the caller's variable; the
    /// same struct type is then passed by readonly reference to clink_rpc_session_attach_connection
    /// and clink_rpc_session_create_host_fed.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_options_init", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_options_init(ref CLinkNativeRpcSessionOptions options);

    /// <summary>
    /// Builds an RPC session on an existing connection handle; the options go by readonly reference
    /// and the session handle comes back through out.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_attach_connection", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_attach_connection(
        nint connection,
        in CLinkNativeRpcSessionOptions options,
        out nint session);

    /// <summary>
    /// Creates an RPC session without a connection handle; frames enter through
    /// clink_rpc_session_feed_frame and leave through clink_rpc_session_take_frame.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_create_host_fed", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_create_host_fed(
        in CLinkNativeRpcSessionOptions options,
        out nint session);

    /// <summary>
    /// frame is a raw address and frameLength its byte count; the memory must stay valid until this
    /// returns.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_feed_frame", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_feed_frame(
        nint session,
        nint frame,
        ulong frameLength);

    /// <summary>
    /// frameCapacity bounds the caller's buffer and frameLength reports through out what was
    /// written or needed, as the native side defines.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_take_frame", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_take_frame(
        nint session,
        nint frame,
        ulong frameCapacity,
        out ulong frameLength);

    /// <summary>
    /// Non-blocking pump that fills the caller's CLinkNativeRpcEvent in place; the blocking form
    /// below adds a millisecond timeout.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_pump_try", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_pump_try(nint session, ref CLinkNativeRpcEvent rpcEvent);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_pump_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_pump_wait(nint session, uint timeoutMs, ref CLinkNativeRpcEvent rpcEvent);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_cancel", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_cancel(nint session);

    /// <summary>
    /// The operationId and methodKind pair registered here is the same pair of uint values that
    /// clink_rpc_call_start takes.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_register_method", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_register_method(nint session, uint operationId, uint methodKind);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_session_close", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_session_close(nint session);

    /// <summary>
    /// initialPayload and options are raw addresses the caller keeps valid. The call comes back as
    /// a CLinkNativeRpcCallHandle struct, and every later call-level binding, on client and server
    /// sides alike, takes it by readonly reference, so the native side receives a pointer to the
    /// caller's copy.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_start", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_start(
        nint session,
        uint operationId,
        uint methodKind,
        nint initialPayload,
        ulong initialPayloadLength,
        nint options,
        out CLinkNativeRpcCallHandle call);

    /// <summary>
    /// Streams one more request payload on the call, with its own millisecond timeout.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_write_request", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_write_request(
        in CLinkNativeRpcCallHandle call,
        nint payload,
        ulong payloadLength,
        uint timeoutMs);

    /// <summary>
    /// Takes only the call and a timeout; no payload accompanies it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_complete_request", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_complete_request(in CLinkNativeRpcCallHandle call, uint timeoutMs);

    /// <summary>
    /// Fills a message view in place; clink_rpc_call_release_message takes a ulong leaseId with the
    /// same call handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_read_response", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_read_response(
        in CLinkNativeRpcCallHandle call,
        uint timeoutMs,
        ref CLinkNativeRpcMessageView message);

    /// <summary>
    /// Blocks up to the timeout and fills the caller's CLinkNativeRpcResult in place.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_wait(in CLinkNativeRpcCallHandle call, uint timeoutMs, ref CLinkNativeRpcResult result);

    /// <summary>
    /// statusCode is a signed int and message a raw pointer with no length argument beside it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_cancel", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_cancel(in CLinkNativeRpcCallHandle call, int statusCode, nint message);

    /// <summary>
    /// Pairs a call handle with a ulong lease id; nothing at this layer records which leases are
    /// outstanding.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_release_message", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_release_message(in CLinkNativeRpcCallHandle call, ulong leaseId);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_call_close", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_call_close(in CLinkNativeRpcCallHandle call);

    /// <summary>
    /// responseMetadata is a raw pointer, the same kind of argument clink_rpc_server_write_response
    /// also accepts.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_server_set_response_metadata", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_server_set_response_metadata(in CLinkNativeRpcCallHandle call, nint responseMetadata);

    /// <summary>
    /// Server-side response write carrying payload, optional metadata pointer and a timeout.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_server_write_response", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_server_write_response(
        in CLinkNativeRpcCallHandle call,
        nint payload,
        ulong payloadLength,
        nint responseMetadata,
        uint timeoutMs);

    /// <summary>
    /// Server-side mirror of clink_rpc_call_read_response, filling a message view in place.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_server_read_request", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_server_read_request(in CLinkNativeRpcCallHandle call, uint timeoutMs, ref CLinkNativeRpcMessageView message);

    /// <summary>
    /// Ends the server side of a call with a status code and raw pointers for message and trailers.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_rpc_server_complete", ExactSpelling = true)]
    internal static extern CLinkStatus clink_rpc_server_complete(
        in CLinkNativeRpcCallHandle call,
        int statusCode,
        nint message,
        nint trailers,
        uint timeoutMs);

    /// <summary>
    /// Each of the five gRPC _init bindings takes its matching options struct by ref, so the native
    /// side writes into the caller's variable.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_client_options_init", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_client_options_init(ref CLinkNativeGrpcClientOptions options);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_options_init", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_options_init(ref CLinkNativeGrpcServerOptions options);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_tls_client_options_init", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_tls_client_options_init(ref CLinkNativeGrpcTlsClientOptions options);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_tls_server_options_init", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_tls_server_options_init(ref CLinkNativeGrpcTlsServerOptions options);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_message_options_init", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_message_options_init(ref CLinkNativeGrpcMessageOptions options);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_observer_options_init", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_observer_options_init(ref CLinkNativeGrpcObserverOptions options);

    /// <summary>
    /// Unlike the plain connection openers, the gRPC openers take no runtime handle, only an
    /// address span and options by readonly reference.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_client_open", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_client_open(
        ref CLinkUtf8Span address,
        in CLinkNativeGrpcClientOptions options,
        out nint session);

    /// <summary>
    /// Server counterpart of clink_grpc_client_open; the server handle is later used by accept,
    /// cancel, close and TLS rotation.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_open", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_open(
        ref CLinkUtf8Span address,
        in CLinkNativeGrpcServerOptions options,
        out nint server);

    /// <summary>
    /// TLS variant taking the TLS options as a second readonly-reference struct.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_client_open_tls", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_client_open_tls(
        ref CLinkUtf8Span address,
        in CLinkNativeGrpcClientOptions options,
        in CLinkNativeGrpcTlsClientOptions tlsOptions,
        out nint session);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_open_tls", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_open_tls(
        ref CLinkUtf8Span address,
        in CLinkNativeGrpcServerOptions options,
        in CLinkNativeGrpcTlsServerOptions tlsOptions,
        out nint server);

    /// <summary>
    /// Here tlsOptions is a raw nint rather than an in struct, so the caller supplies the address
    /// itself and the marshaller neither copies nor pins it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_client_open_observed", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_client_open_observed(
        ref CLinkUtf8Span address,
        in CLinkNativeGrpcClientOptions options,
        nint tlsOptions,
        in CLinkNativeGrpcObserverOptions observerOptions,
        out nint session);

    /// <summary>
    /// Server counterpart of the observed client opener, with the same raw-pointer TLS argument.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_open_observed", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_open_observed(
        ref CLinkUtf8Span address,
        in CLinkNativeGrpcServerOptions options,
        nint tlsOptions,
        in CLinkNativeGrpcObserverOptions observerOptions,
        out nint server);

    /// <summary>
    /// Takes a fresh TLS server options struct for an already-open server handle.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_rotate_tls_identity", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_rotate_tls_identity(
        nint server,
        in CLinkNativeGrpcTlsServerOptions tlsOptions);

    /// <summary>
    /// Yields a session handle from the server handle within the millisecond timeout.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_accept_wait", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_accept_wait(nint server, uint timeoutMs, out nint session);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_cancel", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_cancel(nint server);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_close", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_close(nint server);

    /// <summary>
    /// Like the RPC registration, but also passes a canonical path as a UTF-8 span by reference.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_session_register_method", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_session_register_method(
        nint session,
        uint operationId,
        uint methodKind,
        ref CLinkUtf8Span canonicalPath);

    /// <summary>
    /// Fills a caller-owned diagnostics struct in place for the given session.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_session_get_diagnostics", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_session_get_diagnostics(nint session, ref CLinkNativeGrpcDiagnostics diagnostics);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_session_get_tls_peer_identity", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_session_get_tls_peer_identity(nint session, ref CLinkNativeGrpcTlsPeerIdentity identity);

    /// <summary>
    /// Reads per-call protocol status into a caller struct, using the same call handle type as the
    /// RPC bindings.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_call_get_protocol_status", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_call_get_protocol_status(
        in CLinkNativeRpcCallHandle call,
        ref CLinkNativeGrpcProtocolStatus status);

    /// <summary>
    /// Extends clink_rpc_call_start with a message options struct by readonly reference;
    /// callOptions stays a raw pointer.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_call_start", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_call_start(
        nint session,
        uint operationId,
        uint methodKind,
        nint initialPayload,
        ulong initialPayloadLength,
        nint callOptions,
        in CLinkNativeGrpcMessageOptions messageOptions,
        out CLinkNativeRpcCallHandle call);

    /// <summary>
    /// Unlike clink_rpc_call_write_request, each request write carries its own message options.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_call_write_request", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_call_write_request(
        in CLinkNativeRpcCallHandle call,
        nint payload,
        ulong payloadLength,
        in CLinkNativeGrpcMessageOptions messageOptions,
        uint timeoutMs);

    /// <summary>
    /// Adds a statusDetails pointer that the plain RPC completion lacks; grpcStatusCode is a signed
    /// int.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_complete", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_complete(
        in CLinkNativeRpcCallHandle call,
        int grpcStatusCode,
        nint message,
        nint statusDetails,
        nint trailers,
        uint timeoutMs);

    /// <summary>
    /// Like clink_rpc_server_write_response, plus message options by readonly reference before the
    /// timeout.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "clink_grpc_server_write_response", ExactSpelling = true)]
    internal static extern CLinkStatus clink_grpc_server_write_response(
        in CLinkNativeRpcCallHandle call,
        nint payload,
        ulong payloadLength,
        nint responseMetadata,
        in CLinkNativeGrpcMessageOptions messageOptions,
        uint timeoutMs);
}

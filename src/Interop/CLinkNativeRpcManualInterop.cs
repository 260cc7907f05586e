/*
 * Blittable structures for configuring and observing the native RPC layer: session tuning options,
 * gRPC diagnostic counters and events, observer registration, byte spans, metadata entries, and
 * handshake, frame and error headers. Sequential layout ties each field's offset to its
 * declaration order, so reordering or resizing a field changes the binary layout. A byte span is a
 * pointer plus a 64-bit length, and it is reused across options, metadata and results.
 */
using System.Runtime.InteropServices;

namespace LorraLia.CLink.Interop;

internal static class CLinkNativeRpcAbi
{
    /// <summary>
    /// RPC ABI number set by the Create factories of the RPC structs.
    /// </summary>
    public const uint Version = 1;
    /// <summary>
    /// Flag constant that occupies bit 0 of a 64-bit mask.
    /// </summary>
    public const ulong PreNegotiatedHostFed = 1UL;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeRpcSessionOptions
{
    public uint Size;
    public uint AbiVersion;
    public uint WireVersion;
    public uint MaxPhysicalFrameBytes;
    public uint MaxPayloadBytes;
    public uint PendingCallCapacity;
    public uint CommandCapacity;
    public uint MaxStreams;
    public uint MaxPayloadAssemblies;
    public uint StreamReceiveWindowItems;
    public uint StreamReceiveWindowBytes;
    public uint MaxBufferedStreamItems;
    public uint MaxBufferedStreamBytes;
    public uint ReceiveBatchSize;
    public uint BusySpinWaitIterations;
    public uint TransportTimeoutMs;
    public ulong ProfileId;
    public uint ProfileVersion;
    /// <summary>
    /// Reserved0 fills bytes 76 to 79, after ProfileVersion at 72, so Features lands on offset 80,
    /// an 8-byte boundary.
    /// </summary>
    public uint Reserved0;
    /// <summary>
    /// Same width as the ulong-backed CLinkRpcFeature, so its flags fit directly; for example,
    /// Streaming | Metadata is 2 + 8 = 10.
    /// </summary>
    public ulong Features;
    public CLinkNativeRpcBytes ProfileData;
    public ulong Flags;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcDiagnosticEvent
{
    public uint Size;
    public uint AbiVersion;
    public ulong Sequence;
    public uint Stage;
    public uint Kind;
    public int Status;
    public int GrpcStatusCode;
    public uint Http2ErrorCode;
    public uint Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcDiagnostics
{
    public uint Size;
    public uint AbiVersion;
    public ulong EventSequence;
    public ulong DnsAttempts;
    public ulong DnsFailures;
    public ulong TcpAttempts;
    public ulong TcpFailures;
    public ulong TlsAttempts;
    public ulong TlsFailures;
    public ulong Http2Connections;
    public ulong Http2Failures;
    public ulong GrpcCallsStarted;
    public ulong GrpcCallsCompleted;
    public ulong GrpcCallsFailed;
    public ulong ReconnectAttempts;
    public ulong ReconnectFailures;
    public ulong CallbackEventsDropped;
    public uint LastStage;
    public int LastStatus;
    public int LastGrpcStatusCode;
    public uint LastHttp2ErrorCode;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
    public ulong Reserved4;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcObserverOptions
{
    public uint Size;
    public uint AbiVersion;
    /// <summary>
    /// Callback and Context are pointer-sized values stored as nint.
    /// </summary>
    public nint Callback;
    public nint Context;
    public ulong Flags;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcBytes
{
    public nint Data;
    /// <summary>
    /// Data is pointer-sized, while Length is 64-bit on every platform.
    /// </summary>
    public ulong Length;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcMetadataEntry
{
    public CLinkNativeRpcBytes Key;
    public CLinkNativeRpcBytes Value;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcHandshake
{
    /// <summary>
    /// Fields pack without padding: Version, HeaderSize and HandshakeHeaderSize fill offsets 4 to
    /// 7, ProfileId lands at 16, and the struct totals 40 bytes.
    /// </summary>
    public uint Magic;
    public byte Version;
    public byte HeaderSize;
    public ushort HandshakeHeaderSize;
    public uint MaxPhysicalFrameBytes;
    public uint MaxPayloadBytes;
    public ulong ProfileId;
    public uint ProfileVersion;
    public ushort ProfileDataLength;
    public ushort Reserved0;
    public ulong Reserved1;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcFrameHeader
{
    public uint PayloadLength;
    /// <summary>
    /// Kind is one byte, the same width as the byte-backed CLinkRpcFrameKind; together with
    /// Reserved0 and Reserved1 it fills offsets 4 to 7, which puts CorrelationId at 8 in a 24-byte
    /// header.
    /// </summary>
    public byte Kind;
    public byte Reserved0;
    public ushort Reserved1;
    public ulong CorrelationId;
    public uint OperationId;
    public uint Reserved2;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcErrorPayload
{
    /// <summary>
    /// Two 32-bit fields make an 8-byte header.
    /// </summary>
    public int StatusCode;
    public uint MessageLength;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcCallHandle
{
    /// <summary>
    /// A pointer-sized session plus a 64-bit call id, 16 bytes on 64-bit platforms.
    /// </summary>
    public nint Session;
    public ulong CallId;
}

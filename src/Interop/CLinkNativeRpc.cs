/*
 * Sequential native structures for RPC metadata, call options, message views, results and events.
 * Each Create factory sets Size from Unsafe.SizeOf and sets an ABI version, leaving every other
 * field zero. Results and events embed metadata blocks and byte spans by value, so their sizes
 * grow with those nested structs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LorraLia.CLink.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcMetadata
{
    public uint Size;
    public uint AbiVersion;
    public IntPtr Entries;
    public uint EntryCount;
    public uint Reserved0;
    public ulong Reserved1;

    public static CLinkNativeRpcMetadata Create() => new()
    {
        Size = (uint)Unsafe.SizeOf<CLinkNativeRpcMetadata>(),
        AbiVersion = CLinkNativeRpcAbi.Version,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeGrpcProtocolStatus
{
    public uint Size;
    public uint AbiVersion;
    public int GrpcStatusCode;
    public uint HttpStatusCode;
    public ulong Flags;
    public CLinkNativeRpcBytes Message;
    public CLinkNativeRpcBytes Details;
    public ulong Reserved0;
    public ulong Reserved1;

    public static CLinkNativeGrpcProtocolStatus Create() => new()
    {
        Size = (uint)Unsafe.SizeOf<CLinkNativeGrpcProtocolStatus>(),
        AbiVersion = CLinkNativeGrpcAbi.Version,
        GrpcStatusCode = -1,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcCallOptions
{
    public uint Size;
    public uint AbiVersion;
    public uint TimeoutMs;
    public uint Reserved0;
    /// <summary>
    /// Pointer to request metadata, left zero by Create.
    /// </summary>
    public IntPtr RequestMetadata;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;

    public static CLinkNativeRpcCallOptions Create() => new()
    {
        Size = (uint)Unsafe.SizeOf<CLinkNativeRpcCallOptions>(),
        AbiVersion = CLinkNativeRpcAbi.Version,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcMessageView
{
    public uint Size;
    public uint AbiVersion;
    public IntPtr Data;
    public ulong Length;
    public ulong LeaseId;
    public ulong Reserved0;
    public ulong Reserved1;

    public static CLinkNativeRpcMessageView Create() => new()
    {
        Size = (uint)Unsafe.SizeOf<CLinkNativeRpcMessageView>(),
        AbiVersion = CLinkNativeRpcAbi.Version,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcResult
{
    public uint Size;
    public uint AbiVersion;
    public int StatusCode;
    public uint Origin;
    public uint Scope;
    public uint Retry;
    public CLinkNativeRpcBytes Message;
    public CLinkNativeRpcBytes Details;
    /// <summary>
    /// Response metadata and trailers are embedded by value, and Create leaves their own Size and
    /// AbiVersion at zero, unlike the top-level header.
    /// </summary>
    public CLinkNativeRpcMetadata ResponseMetadata;
    public CLinkNativeRpcMetadata Trailers;
    public ulong Reserved0;
    public ulong Reserved1;

    public static CLinkNativeRpcResult Create() => new()
    {
        Size = (uint)Unsafe.SizeOf<CLinkNativeRpcResult>(),
        AbiVersion = CLinkNativeRpcAbi.Version,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeRpcEvent
{
    public uint Size;
    public uint AbiVersion;
    public uint Kind;
    public uint MethodKind;
    /// <summary>
    /// Pairs the native session pointer with a 64-bit call id.
    /// </summary>
    public CLinkNativeRpcCallHandle Call;
    public ulong CorrelationId;
    public uint OperationId;
    public uint Reserved0;
    /// <summary>
    /// Payload and Metadata are nested by value; as with the result struct, Create doesn't fill in
    /// their headers.
    /// </summary>
    public CLinkNativeRpcMessageView Payload;
    public CLinkNativeRpcMetadata Metadata;
    public ulong Reserved1;
    public ulong Reserved2;

    public static CLinkNativeRpcEvent Create() => new()
    {
        Size = (uint)Unsafe.SizeOf<CLinkNativeRpcEvent>(),
        AbiVersion = CLinkNativeRpcAbi.Version,
    };
}

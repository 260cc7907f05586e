/*
 * Blittable structures for the native gRPC layer, laid out sequentially so that each field's
 * offset follows from declaration order and width. Each one begins with a Size and AbiVersion
 * pair, and CLinkNativeGrpcProtocolStatus.Create fills AbiVersion from CLinkNativeGrpcAbi.Version.
 * Client and server options embed the RPC session options by value, and the TLS options carry
 * certificate, key and CA material as pointer-and-length byte spans.
 */
using System.Runtime.InteropServices;

namespace LorraLia.CLink.Interop;

internal static class CLinkNativeGrpcAbi
{
    /// <summary>
    /// ABI number for the gRPC structures, kept apart from CLinkNativeAbi.Version and
    /// CLinkNativeRpcAbi.Version.
    /// </summary>
    public const uint Version = 1;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcMessageOptions
{
    public uint Size;
    public uint AbiVersion;
    public uint Compression;
    public uint Reserved0;
    public ulong Flags;
    public ulong Reserved1;
    public ulong Reserved2;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcClientOptions
{
    public uint Size;
    public uint AbiVersion;
    /// <summary>
    /// Embedded by value, so the whole RPC options block sits inline and shifts the offset of every
    /// later field by its size.
    /// </summary>
    public CLinkNativeRpcSessionOptions RpcOptions;
    public uint ConnectTimeoutMs;
    public uint MaxHeaderListBytes;
    public uint MaxConcurrentStreams;
    public uint Reserved0;
    public ulong Flags;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
    /// <summary>
    /// The proxy spans come after the reserved words, and moving them would change their offsets.
    /// </summary>
    public CLinkNativeRpcBytes ProxyAddress;
    public CLinkNativeRpcBytes ProxyAuthorization;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcServerOptions
{
    public uint Size;
    public uint AbiVersion;
    public CLinkNativeRpcSessionOptions RpcOptions;
    public uint ListenBacklog;
    public uint MaxHeaderListBytes;
    public uint MaxConcurrentStreams;
    public uint Reserved0;
    public ulong Flags;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcTlsClientOptions
{
    public uint Size;
    public uint AbiVersion;
    public uint TrustMode;
    public uint Reserved0;
    /// <summary>
    /// CustomCa sits between Reserved0 and Flags, so this layout differs from the server TLS
    /// options; keep each one in its declared order.
    /// </summary>
    public CLinkNativeRpcBytes CustomCa;
    public ulong Flags;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
    public CLinkNativeRpcBytes CertificateChain;
    public CLinkNativeRpcBytes PrivateKey;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcTlsServerOptions
{
    public uint Size;
    public uint AbiVersion;
    public CLinkNativeRpcBytes CertificateChain;
    public CLinkNativeRpcBytes PrivateKey;
    public ulong Flags;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
    public CLinkNativeRpcBytes ClientCa;
    public uint ClientAuthMode;
    public uint Reserved4;
    public ulong Reserved5;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkNativeGrpcTlsPeerIdentity
{
    public uint Size;
    public uint AbiVersion;
    public ulong Flags;
    /// <summary>
    /// Inline 32-byte buffer, the length of a SHA-256 digest; a fixed buffer needs the unsafe
    /// modifier on the struct.
    /// </summary>
    public fixed byte CertificateSha256[32];
    public ulong Reserved1;
    public ulong Reserved2;
}

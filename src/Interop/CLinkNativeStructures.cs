/*
 * Native structures for the core ABI: version, listener, session and connection options, and info
 * records. The Create factories set Size from Marshal.SizeOf, which for these blittable structs
 * equals the managed size. Option structs also set AbiVersion from CLinkNativeAbi.Version, while
 * the version and info records set Size only. CLinkNativeAcceptResult.Create also fills its nested
 * session and channel headers, because embedded structs don't get them from the outer Create.
 */
using System.Runtime.InteropServices;

namespace LorraLia.CLink.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeVersion
{
    public uint Size;
    public uint AbiVersion;
    public uint Major;
    public uint Minor;
    public uint Patch;
    public uint Reserved;

    public static CLinkNativeVersion Create() => new()
    {
        Size = (uint)Marshal.SizeOf<CLinkNativeVersion>(),
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeListenerOptions
{
    public uint Size;
    public uint AbiVersion;
    /// <summary>
    /// A pointer-and-length UTF-8 span, so the pointed-to bytes must stay valid and fixed in memory
    /// while the struct is passed to native code.
    /// </summary>
    public CLinkUtf8Span Address;
    public ulong Reserved0;
    public ulong Reserved1;

    public static CLinkNativeListenerOptions Create() => new()
    {
        Size = (uint)Marshal.SizeOf<CLinkNativeListenerOptions>(),
        AbiVersion = CLinkNativeAbi.Version,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeSessionOptions
{
    public uint Size;
    public uint AbiVersion;
    public CLinkUtf8Span Address;
    public ulong ClientInstanceIdLow;
    public ulong ClientInstanceIdHigh;
    public uint LeaseTimeoutMs;
    /// <summary>
    /// The 32-bit Flags follows the 32-bit LeaseTimeoutMs at offset 40, so the pair fills one
    /// 8-byte slot before Reserved0 at 48.
    /// </summary>
    public uint Flags;
    public ulong Reserved0;
    public ulong Reserved1;

    public static CLinkNativeSessionOptions Create() => new()
    {
        Size = (uint)Marshal.SizeOf<CLinkNativeSessionOptions>(),
        AbiVersion = CLinkNativeAbi.Version,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeConnectionOptions
{
    public uint Size;
    public uint AbiVersion;
    public uint ReservedFlags;
    /// <summary>
    /// A uint millisecond count, the type that CLinkTimeout.ToNativeMilliseconds returns.
    /// </summary>
    public uint TimeoutMs;
    public uint Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;

    public static CLinkNativeConnectionOptions Create() => new()
    {
        Size = (uint)Marshal.SizeOf<CLinkNativeConnectionOptions>(),
        AbiVersion = CLinkNativeAbi.Version,
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeSessionInfo
{
    public uint Size;
    public uint AbiVersion;
    public ulong SessionId;
    public ulong SessionEpoch;
    public ulong ClientInstanceIdLow;
    public ulong ClientInstanceIdHigh;
    public uint MaxChannels;
    public uint ActiveChannels;
    public ulong Reserved0;
    public ulong Reserved1;

    public static CLinkNativeSessionInfo Create() => new()
    {
        Size = (uint)Marshal.SizeOf<CLinkNativeSessionInfo>(),
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeChannelInfo
{
    public uint Size;
    public uint AbiVersion;
    public ulong SessionId;
    public ulong SessionEpoch;
    public ulong ChannelId;
    public ulong MaxPacketSize;
    public ulong Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;

    public static CLinkNativeChannelInfo Create() => new()
    {
        Size = (uint)Marshal.SizeOf<CLinkNativeChannelInfo>(),
    };
}

[StructLayout(LayoutKind.Sequential)]
internal struct CLinkNativeAcceptResult
{
    public uint Size;
    public uint AbiVersion;
    public CLinkNativeSessionInfo Session;
    public CLinkNativeChannelInfo Channel;
    public ulong Reserved0;
    public ulong Reserved1;

    public static CLinkNativeAcceptResult Create() => new()
    {
        Size = (uint)Marshal.SizeOf<CLinkNativeAcceptResult>(),
        Session = CLinkNativeSessionInfo.Create(),
        Channel = CLinkNativeChannelInfo.Create(),
    };
}

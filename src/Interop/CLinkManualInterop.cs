/*
 * Core native ABI number 7, plus a pointer-and-length UTF-8 span used by the native option
 * structs.
 */
using System.Runtime.InteropServices;

namespace LorraLia.CLink.Interop;

internal static class CLinkNativeAbi
{
    public const uint Version = 7;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CLinkUtf8Span
{
    public byte* Data;
    public ulong Length;
}

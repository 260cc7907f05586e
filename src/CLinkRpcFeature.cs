/*
 * Bit flags for optional RPC features; values combine with bitwise OR.
 */
namespace LorraLia.CLink;

[Flags]
public enum CLinkRpcFeature : ulong
{
    None = 0,
    PayloadChunking = 1UL << 0,
    Streaming = 1UL << 1,
    StreamCredit = 1UL << 2,
    Metadata = 1UL << 3,
}

/*
 * One-byte codes for RPC frame kinds: call, response, error, stream control, chunked payload and
 * metadata frames.
 */
namespace LorraLia.CLink;

public enum CLinkRpcFrameKind : byte
{
    Call = 1,
    Response = 2,
    Error = 3,
    StreamItem = 4,
    StreamComplete = 5,
    StreamCancel = 6,
    StreamCredit = 7,
    PayloadStart = 8,
    PayloadChunk = 9,
    PayloadComplete = 10,
    Metadata = 11,
}

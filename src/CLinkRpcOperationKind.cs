/*
 * Shapes an RPC operation can take: unary, or streaming from server, client or both.
 */
namespace LorraLia.CLink;

public enum CLinkRpcOperationKind
{
    Unary,
    ServerStreaming,
    ClientStreaming,
    DuplexStreaming,
}

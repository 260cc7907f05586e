/*
 * Result codes for native calls; IsSuccess treats only Ok as success.
 */
namespace LorraLia.CLink;

public enum CLinkStatus
{
    Ok,
    InvalidArgument,
    OutOfMemory,
    NotImplemented,
    InternalError,
    WouldBlock,
    BufferTooSmall,
    MessageTooLarge,
    PeerClosed,
    Busy,
    Timeout,
    ProtocolError,
}

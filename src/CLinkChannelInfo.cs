/*
 * Immutable record of one channel's identity and limits: the owning session's id and epoch, the
 * channel id, the largest packet size, and an address string.
 */
namespace LorraLia.CLink;

public readonly struct CLinkChannelInfo
{
    public CLinkChannelInfo(
        ulong sessionId,
        ulong sessionEpoch,
        ulong channelId,
        ulong maxPacketSize,
        string? address = null)
    {
        SessionId = sessionId;
        SessionEpoch = sessionEpoch;
        ChannelId = channelId;
        MaxPacketSize = maxPacketSize;
        // A null address is stored as an empty string, so Address is non-null whenever this
        // constructor built the value.
        Address = address ?? string.Empty;
    }

    public ulong SessionId { get; }
    public ulong SessionEpoch { get; }
    public ulong ChannelId { get; }
    public ulong MaxPacketSize { get; }
    public string Address { get; }
}

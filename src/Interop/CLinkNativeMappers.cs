/*
 * Extension methods that turn native info structs into managed records, copying the identifying
 * fields and attaching an optional address. The accept-result mapper converts its nested session
 * and channel without an address, so both records get a null address.
 */
namespace LorraLia.CLink.Interop;

internal static class CLinkNativeMappers
{
    public static CLinkSessionInfo ToManaged(this CLinkNativeSessionInfo value, string? address = null)
        => new(
            value.SessionId,
            value.SessionEpoch,
            value.ClientInstanceIdLow,
            value.ClientInstanceIdHigh,
            value.MaxChannels,
            value.ActiveChannels,
            address);

    public static CLinkChannelInfo ToManaged(this CLinkNativeChannelInfo value, string? address = null)
        => new(
            value.SessionId,
            value.SessionEpoch,
            value.ChannelId,
            value.MaxPacketSize,
            address);

    public static CLinkAcceptResult ToManaged(this CLinkNativeAcceptResult value)
        => new(
            value.Session.ToManaged(),
            value.Channel.ToManaged());
}

/*
 * Read-only pairing of the session details and channel details that one accepted connection
 * reports.
 */
namespace LorraLia.CLink;

public readonly struct CLinkAcceptResult
{
    public CLinkAcceptResult(CLinkSessionInfo session, CLinkChannelInfo channel)
    {
        Session = session;
        Channel = channel;
    }

    public CLinkSessionInfo Session { get; }

    public CLinkChannelInfo Channel { get; }
}

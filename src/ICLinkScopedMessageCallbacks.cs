/*
 * Callbacks that read a received payload or fill a payload buffer, each returning a status.
 */
namespace LorraLia.CLink;

internal interface ICLinkScopedMessageReader
{
    CLinkStatus Read(ReadOnlySpan<byte> payload);
}

internal interface ICLinkScopedMessageWriter
{
    CLinkStatus Write(Span<byte> payload);
}

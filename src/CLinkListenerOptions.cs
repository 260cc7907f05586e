/*
 * Listener settings; an Address value must be supplied when the object is created.
 */
namespace LorraLia.CLink;

public sealed class CLinkListenerOptions
{
    public required string Address { get; init; }
}

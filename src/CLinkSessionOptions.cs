/*
 * Managed settings for opening a session: a required address, a client instance id split into low
 * and high halves, and a lease timeout defaulting to 30,000 ms.
 */
namespace LorraLia.CLink;

public sealed class CLinkSessionOptions
{
    public required string Address { get; init; }

    public ulong ClientInstanceIdLow { get; init; }

    public ulong ClientInstanceIdHigh { get; init; }

    public uint LeaseTimeoutMs { get; init; } = 30_000;
}

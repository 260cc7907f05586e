/*
 * Holds a connection timeout in milliseconds, defaulting to 30,000 (30 seconds).
 */
namespace LorraLia.CLink;

public sealed class CLinkConnectionOptions
{
    public uint TimeoutMs { get; init; } = 30_000;
}

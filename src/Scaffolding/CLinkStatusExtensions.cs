/*
 * Success test for native results: only Ok counts, and WouldBlock counts as failure.
 */
namespace LorraLia.CLink.Scaffolding;

internal static class CLinkStatusExtensions
{
    public static bool IsSuccess(this CLinkStatus status) => status == CLinkStatus.Ok;
}

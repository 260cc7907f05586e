/*
 * Reads a UTF-8 address from a native session or connection handle with a two-call size probe:
 * first with no buffer to learn the length, then with a buffer of exactly that size. Each public
 * method passes a static lambda that adapts its native function to the AddressReader delegate,
 * together with the function name used in error messages.
 */
using System.Text;
using LorraLia.CLink.Scaffolding;

namespace LorraLia.CLink.Interop;

internal static class CLinkNativeAddressHelpers
{
    public static string GetSessionAddress(IntPtr session) => GetAddress(
        session,
        static (IntPtr handle, IntPtr buffer, ulong capacity, out ulong required) => NativeMethods.clink_session_get_address(handle, buffer, capacity, out required),
        nameof(NativeMethods.clink_session_get_address));

    public static string GetConnectionAddress(IntPtr connection) => GetAddress(
        connection,
        static (IntPtr handle, IntPtr buffer, ulong capacity, out ulong required) => NativeMethods.clink_connection_get_address(handle, buffer, capacity, out required),
        nameof(NativeMethods.clink_connection_get_address));

    private static unsafe string GetAddress(IntPtr handle, AddressReader reader, string operationName)
    {
        // Probe with a null buffer and zero capacity. BufferTooSmall is the expected reply, Ok
        // also falls through with its reported length, and any other status throws.
        var status = reader(handle, IntPtr.Zero, 0, out var required);
        if (status != CLinkStatus.BufferTooSmall)
        {
            CLinkExceptionHelpers.ThrowIfFailed(status, operationName);
        }

        // A zero length means an empty address, so no second call is made.
        if (required == 0)
        {
            return string.Empty;
        }

        // Managed byte arrays can't be allocated past the int range, so a larger reported length
        // is rejected here.
        if (required > int.MaxValue)
        {
            throw new InvalidOperationException(operationName + " returned an address larger than the managed facade can allocate.");
        }

        var buffer = new byte[required];
        // Pinning keeps the array from moving while native code writes into it through the raw
        // pointer.
        fixed (byte* pointer = buffer)
        {
            status = reader(handle, (IntPtr)pointer, required, out var actual);
            CLinkExceptionHelpers.ThrowIfFailed(status, operationName);
            // If the length changes between the two calls, for example 12 bytes then 14, this
            // throws instead of decoding the buffer.
            if (actual != required)
            {
                throw new InvalidOperationException(operationName + " returned an inconsistent address length.");
            }
        }

        return Encoding.UTF8.GetString(buffer);
    }

    private delegate CLinkStatus AddressReader(
        IntPtr handle,
        IntPtr buffer,
        ulong capacity,
        out ulong requiredLength);
}

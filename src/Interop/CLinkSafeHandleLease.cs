/*
 * Holds a reference on a SafeHandle for a scope, so its raw pointer can be used without the handle
 * being released underneath. The constructor rejects closed or invalid handles with
 * ObjectDisposedException, then add-refs the handle and exposes its pointer. Dispose releases the
 * reference only if the add-ref succeeded.
 */
using System.Runtime.InteropServices;

namespace LorraLia.CLink.Interop;

internal readonly struct CLinkSafeHandleLease : IDisposable
{
    private readonly SafeHandle handle;
    private readonly bool addRef;

    public CLinkSafeHandleLease(SafeHandle handle, string ownerName)
    {
        if (handle.IsInvalid || handle.IsClosed)
        {
            throw new ObjectDisposedException(ownerName);
        }

        var acquired = false;
        try
        {
            handle.DangerousAddRef(ref acquired);
            Handle = handle.DangerousGetHandle();
        }
        catch
        {
            if (acquired)
            {
                handle.DangerousRelease();
            }

            throw;
        }

        this.handle = handle;
        addRef = acquired;
    }

    public IntPtr Handle { get; }

    public void Dispose()
    {
        if (addRef)
        {
            handle.DangerousRelease();
        }
    }
}

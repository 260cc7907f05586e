/*
 * Allocates a fixed-size block of unmanaged memory, zeroes it, and exposes its pointer and a text
 * address built from the process id, pointer value and size. Allocate is the only way to create an
 * instance. Address, DangerousPointer and Clear throw once the block is disposed. Dispose or the
 * finalizer frees the memory.
 */
using System.Runtime.InteropServices;

namespace LorraLia.CLink;

public sealed class CLinkMemoryDescriptorBlock : IDisposable
{
    public const int MinimumByteLength = 128;
    public const int DefaultByteLength = 256;

    private readonly byte[] zeroBuffer;
    private readonly string address;

    private nint pointer;
    private bool isDisposed;

    private CLinkMemoryDescriptorBlock(nint pointer, int byteLength)
    {
        this.pointer = pointer;
        ByteLength = byteLength;
        // Clear copies this managed array of zeros over the whole block, so it always matches the
        // block's length.
        zeroBuffer = new byte[byteLength];
        // Casting to unsigned keeps pointers with the high bit set from printing as negative; X16
        // pads to sixteen hex digits.
        var rawPointer = unchecked((ulong)pointer.ToInt64());
        address = $"mem://pid/{Environment.ProcessId}/0x{rawPointer:X16}?blockSize={byteLength}";
    }

    public string Address
    {
        get
        {
            EnsureNotDisposed();
            return address;
        }
    }

    public int ByteLength { get; }

    public nint DangerousPointer
    {
        get
        {
            EnsureNotDisposed();
            return pointer;
        }
    }

    public static CLinkMemoryDescriptorBlock Allocate(int byteLength = DefaultByteLength)
    {
        // A request of 100 throws here, while 128 is accepted.
        if (byteLength < MinimumByteLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(byteLength),
                byteLength,
                $"Memory descriptor blocks must be at least {MinimumByteLength} bytes.");
        }

        var pointer = Marshal.AllocHGlobal(byteLength);
        var block = new CLinkMemoryDescriptorBlock(pointer, byteLength);
        // AllocHGlobal leaves the memory uninitialized, so a new block is zeroed before it is
        // returned.
        block.Clear();
        return block;
    }

    public void Clear()
    {
        EnsureNotDisposed();
        Marshal.Copy(zeroBuffer, 0, pointer, zeroBuffer.Length);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        // Setting the flag first makes a repeated Dispose return early instead of freeing the
        // memory twice.
        isDisposed = true;

        if (pointer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(pointer);
            pointer = IntPtr.Zero;
        }
    }

    ~CLinkMemoryDescriptorBlock()
    {
        Dispose(false);
    }

    private void EnsureNotDisposed()
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(nameof(CLinkMemoryDescriptorBlock));
        }
    }
}

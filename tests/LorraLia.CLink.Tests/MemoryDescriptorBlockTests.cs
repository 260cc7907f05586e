using System.Runtime.InteropServices;
using LorraLia.CLink;

namespace LorraLia.CLink.Tests;

public class MemoryDescriptorBlockTests
{
    [Fact]
    public void AllocatedBlockIsZeroedAddressedAndClearable()
    {
        using var block = CLinkMemoryDescriptorBlock.Allocate();
        Assert.Equal(CLinkMemoryDescriptorBlock.DefaultByteLength, block.ByteLength);
        // X16 pads the pointer to 16 uppercase hex digits, so 0x1000 appears as
        // 0x0000000000001000.
        Assert.Equal(
            $"mem://pid/{Environment.ProcessId}/0x{(ulong)block.DangerousPointer:X16}?blockSize={block.ByteLength}",
            block.Address);

        var contents = new byte[block.ByteLength];
        Marshal.Copy(block.DangerousPointer, contents, 0, contents.Length);
        Assert.All(contents, value => Assert.Equal(0, value));

        // Writing the last byte checks that Clear covers the whole block, not just its start.
        Marshal.WriteByte(block.DangerousPointer, block.ByteLength - 1, 0xAB);
        block.Clear();
        Assert.Equal(0, Marshal.ReadByte(block.DangerousPointer, block.ByteLength - 1));
    }

    [Fact]
    public void TooSmallOrDisposedBlockIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkMemoryDescriptorBlock.Allocate(CLinkMemoryDescriptorBlock.MinimumByteLength - 1));

        var block = CLinkMemoryDescriptorBlock.Allocate(CLinkMemoryDescriptorBlock.MinimumByteLength);
        // A second Dispose must not throw, and afterwards every accessor throws
        // ObjectDisposedException.
        block.Dispose();
        block.Dispose();
        Assert.Throws<ObjectDisposedException>(() => block.Address);
        Assert.Throws<ObjectDisposedException>(() => block.DangerousPointer);
        Assert.Throws<ObjectDisposedException>(block.Clear);
    }
}

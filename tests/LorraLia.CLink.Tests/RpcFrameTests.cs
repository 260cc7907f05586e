using System.Buffers.Binary;
using System.Text;
using LorraLia.CLink;

namespace LorraLia.CLink.Tests;

public class RpcFrameTests
{
    [Fact]
    public void FrameRoundTripsThroughCreateWriteAndDecode()
    {
        var payload = "hello"u8.ToArray();
        // Frame size is header plus payload, so "hello" gives HeaderSize + 5.
        Assert.Equal(CLinkRpcProtocol.HeaderSize + payload.Length, CLinkRpcProtocol.GetFrameSize(payload.Length));

        var frame = CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.Call, 42, 7, payload);
        var header = CLinkRpcProtocol.DecodeFrame(frame, out var decoded);
        Assert.Equal(new CLinkRpcFrameHeader(CLinkRpcFrameKind.Call, 42, 7, payload.Length), header);
        Assert.Equal(payload, decoded.ToArray());

        // WriteFrameHeader writes only the header, so the payload is copied in first; the result
        // must match CreateFrame byte for byte.
        var written = new byte[frame.Length];
        payload.CopyTo(written.AsSpan(CLinkRpcProtocol.HeaderSize));
        CLinkRpcProtocol.WriteFrameHeader(written, CLinkRpcFrameKind.Call, 42, 7, payload.Length);
        Assert.Equal(frame, written);
        Assert.Equal(header, CLinkRpcProtocol.ReadFrameHeader(written));
    }

    /// <summary>
    /// Each case breaks one kind's shape rule through its correlation id or payload length. A
    /// credit of the right size with correlation 0 is refused, and so is kind 12.
    /// </summary>
    [Theory]
    [InlineData(CLinkRpcFrameKind.StreamItem, 1UL, 7)]
    [InlineData(CLinkRpcFrameKind.StreamComplete, 1UL, 9)]
    [InlineData(CLinkRpcFrameKind.Error, 1UL, 7)]
    [InlineData(CLinkRpcFrameKind.StreamCredit, 0UL, CLinkRpcProtocol.StreamCreditPayloadSize)]
    [InlineData(CLinkRpcFrameKind.StreamCredit, 1UL, 15)]
    [InlineData(CLinkRpcFrameKind.PayloadStart, 1UL, 15)]
    [InlineData(CLinkRpcFrameKind.PayloadChunk, 1UL, 3)]
    [InlineData(CLinkRpcFrameKind.PayloadComplete, 1UL, 1)]
    [InlineData(CLinkRpcFrameKind.Metadata, 1UL, 7)]
    [InlineData((CLinkRpcFrameKind)12, 1UL, 0)]
    public void FrameShapeRulesAreEnforcedOnWriteAndRead(CLinkRpcFrameKind kind, ulong correlationId, int payloadLength)
    {
        var payload = new byte[payloadLength];
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.CreateFrame(kind, correlationId, 1, payload));
        // WriteFrameHeader reports these cases as ArgumentOutOfRangeException, while CreateFrame
        // and ReadFrameHeader use InvalidDataException.
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkRpcProtocol.WriteFrameHeader(new byte[64], kind, correlationId, 1, payloadLength));
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadFrameHeader(RawFrame(kind, correlationId, payload)));
    }

    [Fact]
    public void FramePayloadRulesAreEnforcedOnWriteAndRead()
    {
        var errorWithWrongLength = CLinkRpcProtocol.CreateErrorPayload(13, "boom");
        // Overwriting the length at offset 4 with 3 makes it disagree with the four bytes of
        // "boom".
        BinaryPrimitives.WriteUInt32LittleEndian(errorWithWrongLength.AsSpan(4), 3);
        var startWithReservedByte = new byte[CLinkRpcProtocol.PayloadStartHeaderSize];
        CLinkRpcProtocol.WritePayloadStartPayload(startWithReservedByte, CLinkRpcFrameKind.Call, 10, 0);
        // A nonzero reserved byte at offset 2 must be refused.
        startWithReservedByte[2] = 1;
        var startOfError = new byte[CLinkRpcProtocol.PayloadStartHeaderSize];
        startOfError[0] = (byte)CLinkRpcFrameKind.Error;

        // A StreamCancel payload is checked like an error payload, and a zeroed credit payload is
        // refused, on both write and read.
        foreach (var (kind, payload) in new[]
        {
            (CLinkRpcFrameKind.StreamCancel, errorWithWrongLength),
            (CLinkRpcFrameKind.StreamCredit, new byte[CLinkRpcProtocol.StreamCreditPayloadSize]),
            (CLinkRpcFrameKind.PayloadStart, startWithReservedByte),
            (CLinkRpcFrameKind.PayloadStart, startOfError),
        })
        {
            Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.CreateFrame(kind, 1, 1, payload));
            Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadFrameHeader(RawFrame(kind, 1, payload)));
        }
    }

    [Fact]
    public void ReadFrameHeaderRefusesTruncatedAndOverlongFrames()
    {
        var frame = CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.Response, 1, 1, new byte[4]);
        // Input shorter than a header, and input one byte short of its declared payload, are both
        // refused.
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadFrameHeader(frame.AsSpan(0, CLinkRpcProtocol.HeaderSize - 1)));
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadFrameHeader(frame.AsSpan(0, frame.Length - 1)));
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkRpcProtocol.WriteFrame(new byte[frame.Length - 1], CLinkRpcFrameKind.Response, 1, 1, new byte[4]));
    }

    [Fact]
    public void MetadataBlockWithTextAndBinaryEntriesIsAccepted()
    {
        // Dots, underscores and digits are allowed in keys; a "-bin" key may carry arbitrary
        // bytes, including 0 and 0xFF.
        var payload = Metadata(("x-trace.id_1", "abc 123"u8.ToArray()), ("blob-bin", new byte[] { 0, 0xFF, 0x10 }));
        var frame = CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.Metadata, 1, 1, payload);
        Assert.Equal(payload.Length, CLinkRpcProtocol.ReadFrameHeader(frame).PayloadLength);
    }

    public static TheoryData<string, byte[]> BadMetadataBlocks()
    {
        var valid = Metadata(("key", "v"u8.ToArray()));
        // Each patched copy differs from a valid block in exactly one byte.
        byte[] Patched(int index, byte value)
        {
            var copy = (byte[])valid.Clone();
            copy[index] = value;
            return copy;
        }

        // Count 2 at offset 2 leaves one entry missing. Value length 9 has only one byte behind
        // it. Uppercase keys, grpc-status, a newline in a text value and a 6144-byte binary value
        // are all refused.
        return new TheoryData<string, byte[]>
        {
            { "header is invalid", Patched(0, 4) },
            { "header is invalid", Patched(4, 1) },
            { "entry count is invalid", Metadata() },
            { "entry header is truncated", Patched(2, 2) },
            { "reserved field is nonzero", Patched(CLinkRpcProtocol.MetadataHeaderSize + 2, 1) },
            { "entry is truncated", Patched(CLinkRpcProtocol.MetadataHeaderSize + 4, 9) },
            { "key is invalid", Metadata(("Key", "v"u8.ToArray())) },
            { "key is invalid", Metadata(("grpc-status", "0"u8.ToArray())) },
            { "text value is invalid", Metadata(("key", new byte[] { 0x0A })) },
            { "header-list limits", Metadata(("key-bin", new byte[6144])) },
            { "trailing bytes", valid.Concat(new byte[1]).ToArray() },
        };
    }

    [Theory]
    [MemberData(nameof(BadMetadataBlocks))]
    public void BadMetadataBlockIsRefused(string expectedError, byte[] payload)
    {
        var exception = Assert.Throws<InvalidDataException>(
            () => CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.Metadata, 1, 1, payload));
        Assert.Contains(expectedError, exception.Message);
    }

    /// <summary>
    /// Built by hand so that ReadFrameHeader sees frames CreateFrame would refuse. The length goes
    /// at 0, kind at 4 and correlation id at 5; other bytes stay zero.
    /// </summary>
    internal static byte[] RawFrame(CLinkRpcFrameKind kind, ulong correlationId, byte[] payload)
    {
        var frame = new byte[CLinkRpcProtocol.HeaderSize + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)payload.Length);
        frame[4] = (byte)kind;
        BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(5), correlationId);
        payload.CopyTo(frame.AsSpan(CLinkRpcProtocol.HeaderSize));
        return frame;
    }

    private static byte[] Metadata(params (string Key, byte[] Value)[] entries)
    {
        // Block header: first byte 1 and the entry count at offset 2; entry headers hold the key
        // length at 0 and the value length at 4.
        var block = new List<byte> { 1, 0, 0, 0, 0, 0, 0, 0 };
        BinaryPrimitives.WriteUInt16LittleEndian(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(block).Slice(2), (ushort)entries.Length);
        foreach (var (key, value) in entries)
        {
            var entryHeader = new byte[CLinkRpcProtocol.MetadataEntryHeaderSize];
            // The key length is an ASCII byte count, so test keys must be ASCII.
            BinaryPrimitives.WriteUInt16LittleEndian(entryHeader, (ushort)Encoding.ASCII.GetByteCount(key));
            BinaryPrimitives.WriteUInt32LittleEndian(entryHeader.AsSpan(4), (uint)value.Length);
            block.AddRange(entryHeader);
            block.AddRange(Encoding.ASCII.GetBytes(key));
            block.AddRange(value);
        }

        return block.ToArray();
    }
}

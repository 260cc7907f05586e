using System.Buffers.Binary;
using LorraLia.CLink;

namespace LorraLia.CLink.Tests;

public class RpcPayloadTests
{
    private static readonly byte[] ProfileData = "profile"u8.ToArray();

    [Fact]
    public void HandshakeRoundTripsAndAllowsStreaming()
    {
        // Maximum physical frame 4096 bytes, maximum payload 1024, profile version 3.
        var bytes = CLinkRpcProtocol.CreateHandshake(4096, 1024, CLinkRpcProtocol.ExampleRpcProfileId, 3, ProfileData);
        var handshake = CLinkRpcProtocol.ValidateHandshake(bytes, CLinkRpcProtocol.ExampleRpcProfileId, 3);

        Assert.Equal(4096u, handshake.MaxPhysicalFrameBytes);
        Assert.Equal(1024u, handshake.MaxPayloadBytes);
        Assert.Equal(CLinkRpcProtocol.ExampleRpcProfileId, handshake.ProfileId);
        Assert.Equal(3u, handshake.ProfileVersion);
        Assert.Equal(ProfileData, handshake.ProfileData);
        Assert.Equal(CLinkRpcProtocol.Version, handshake.Version);
        Assert.Equal(CLinkRpcProtocol.DefaultFeatures, handshake.Features);
        // Default features allow duplex streaming; the call passes if it does not throw.
        CLinkRpcProtocol.ValidateOperationFeatures(handshake, CLinkRpcOperationKind.DuplexStreaming);
    }

    [Fact]
    public void Version5HandshakeIsUnaryOnly()
    {
        var bytes = CLinkRpcProtocol.CreateHandshake(
            4096, 1024, 1, 1, wireMode: CLinkRpcWireMode.Version5UnaryOnly, features: CLinkRpcFeature.None);
        var handshake = CLinkRpcProtocol.ValidateHandshake(bytes, wireMode: CLinkRpcWireMode.Version5UnaryOnly);

        Assert.Equal(CLinkRpcProtocol.UnaryCompatibilityVersion, handshake.Version);
        CLinkRpcProtocol.ValidateOperationFeatures(handshake, CLinkRpcOperationKind.Unary);
        Assert.Throws<InvalidDataException>(
            () => CLinkRpcProtocol.ValidateOperationFeatures(handshake, CLinkRpcOperationKind.ServerStreaming));
        // A version-5 handshake is refused when validated in the default mode.
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ValidateHandshake(bytes));
        // Unary-only mode refuses creation with the default features; features must be None.
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkRpcProtocol.CreateHandshake(4096, 1024, 1, 1, wireMode: CLinkRpcWireMode.Version5UnaryOnly));

        var withFeatures = CLinkRpcProtocol.CreateHandshake(4096, 1024, 1, 1);
        // Byte 4, the version, is set to the compatibility version while features stay set, and
        // unary-only mode must refuse it.
        withFeatures[4] = CLinkRpcProtocol.UnaryCompatibilityVersion;
        Assert.Throws<InvalidDataException>(
            () => CLinkRpcProtocol.ValidateHandshake(withFeatures, wireMode: CLinkRpcWireMode.Version5UnaryOnly));
    }

    [Fact]
    public void BadHandshakeIsRefused()
    {
        var valid = CLinkRpcProtocol.CreateHandshake(4096, 1024, 1, 1, ProfileData);
        var reserved = (byte[])valid.Clone();
        // Byte 31 lies in a reserved field, so a nonzero value is refused.
        reserved[31] = 1;

        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ValidateHandshake(valid.AsSpan(0, valid.Length - 1)));
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ValidateHandshake(reserved));
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ValidateHandshake(valid, expectedProfileId: 2));
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ValidateHandshake(valid, expectedProfileVersion: 2));

        // A handshake offering only CLinkRpcFeature.Streaming still refuses ClientStreaming.
        var noStreaming = CLinkRpcProtocol.ValidateHandshake(
            CLinkRpcProtocol.CreateHandshake(4096, 1024, 1, 1, features: CLinkRpcFeature.Streaming));
        Assert.Throws<InvalidDataException>(
            () => CLinkRpcProtocol.ValidateOperationFeatures(noStreaming, CLinkRpcOperationKind.ClientStreaming));
        // The physical frame limit may not be smaller than a frame header, and profile data may
        // not exceed MaxHandshakeProfileDataBytes.
        Assert.Throws<ArgumentOutOfRangeException>(() => CLinkRpcProtocol.CreateHandshake(CLinkRpcProtocol.HeaderSize - 1, 0, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkRpcProtocol.CreateHandshake(4096, 1024, 1, 1, new byte[CLinkRpcProtocol.MaxHandshakeProfileDataBytes + 1]));
    }

    [Fact]
    public void ErrorPayloadRoundTripsAndMalformedOnesReadAs500()
    {
        var payload = CLinkRpcProtocol.CreateErrorPayload(404, "not found: ü");
        Assert.Equal((404, "not found: ü"), CLinkRpcProtocol.ReadErrorPayload(payload));
        // A null message reads back as an empty string.
        Assert.Equal((7, string.Empty), CLinkRpcProtocol.ReadErrorPayload(CLinkRpcProtocol.CreateErrorPayload(7, null)));

        // Malformed error payloads do not throw; they read back with status 500.
        Assert.Equal(500, CLinkRpcProtocol.ReadErrorPayload(payload.AsSpan(0, CLinkRpcProtocol.ErrorHeaderSize - 1)).StatusCode);
        Assert.Equal(500, CLinkRpcProtocol.ReadErrorPayload(payload.AsSpan(0, payload.Length - 1)).StatusCode);
    }

    [Fact]
    public void StreamCreditFrameAddsToTheCurrentCredit()
    {
        var payload = new byte[CLinkRpcProtocol.StreamCreditPayloadSize];
        CLinkRpcProtocol.WriteStreamCreditPayload(payload, 2, 4096);
        Assert.Equal(new CLinkRpcStreamCredit(2, 4096), CLinkRpcProtocol.ReadStreamCreditPayload(payload));

        var frame = CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.StreamCredit, 9, 3, payload);
        var header = CLinkRpcProtocol.DecodeFrame(frame, out var framePayload);
        // Adds the frame's credit to the current one: 1 + 2 = 3 items and 100 + 4096 = 4196 bytes.
        var update = CLinkRpcProtocol.ValidateStreamCreditFrame(header, framePayload, 9, 3, 1, 100);
        Assert.Equal(new CLinkRpcStreamCreditUpdate(2, 4096, 3, 4196), update);
    }

    [Fact]
    public void BadStreamCreditIsRefused()
    {
        var payload = new byte[CLinkRpcProtocol.StreamCreditPayloadSize];
        // A zero-item credit is refused on write and read, while (1, 0) is allowed.
        Assert.Throws<ArgumentOutOfRangeException>(() => CLinkRpcProtocol.WriteStreamCreditPayload(payload, 0, 0));
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadStreamCreditPayload(payload));

        CLinkRpcProtocol.WriteStreamCreditPayload(payload, 1, 0);
        var reserved = (byte[])payload.Clone();
        reserved[4] = 1;
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadStreamCreditPayload(reserved));

        var header = new CLinkRpcFrameHeader(CLinkRpcFrameKind.StreamCredit, 9, 3, payload.Length);
        // Adding 1 item to uint.MaxValue current items would overflow, so the frame is refused.
        Assert.Throws<InvalidDataException>(
            () => CLinkRpcProtocol.ValidateStreamCreditFrame(header, payload, 9, 3, uint.MaxValue, 0));
        // Correlation id 8 instead of 9, operation 4 instead of 3, and a wrong kind are each
        // refused.
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ValidateStreamCreditFrame(header, payload, 8, 3, 0, 0));
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ValidateStreamCreditFrame(header, payload, 9, 4, 0, 0));
        Assert.Throws<InvalidDataException>(
            () => CLinkRpcProtocol.ValidateStreamCreditFrame(header with { Kind = CLinkRpcFrameKind.Call }, payload, 9, 3, 0, 0));
    }

    [Fact]
    public void PayloadStartAndChunkOffsetRoundTrip()
    {
        var start = new byte[CLinkRpcProtocol.PayloadStartHeaderSize];
        // Lengths and offsets above 65,535 (70,000 and 65,536) must survive the round trip.
        CLinkRpcProtocol.WritePayloadStartPayload(start, CLinkRpcFrameKind.StreamItem, 70_000, 12);
        Assert.Equal(new CLinkRpcPayloadStart(CLinkRpcFrameKind.StreamItem, 70_000, 12), CLinkRpcProtocol.ReadPayloadStartPayload(start));

        var chunk = new byte[CLinkRpcProtocol.PayloadChunkHeaderSize + 3];
        CLinkRpcProtocol.WritePayloadChunkHeader(chunk, 65_536);
        Assert.Equal(65_536, CLinkRpcProtocol.ReadPayloadChunkOffset(chunk));
        CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.PayloadChunk, 1, 1, chunk);
    }

    [Fact]
    public void BadPayloadStartOrChunkIsRefused()
    {
        var start = new byte[CLinkRpcProtocol.PayloadStartHeaderSize];
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkRpcProtocol.WritePayloadStartPayload(start, CLinkRpcFrameKind.Error, 1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkRpcProtocol.WritePayloadStartPayload(start, CLinkRpcFrameKind.Call, -1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(
            () => CLinkRpcProtocol.WritePayloadStartPayload(start.AsSpan(1), CLinkRpcFrameKind.Call, 1, 0));

        CLinkRpcProtocol.WritePayloadStartPayload(start, CLinkRpcFrameKind.Call, 1, 0);
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadPayloadStartPayload(start.AsSpan(1)));
        // Byte 3 is reserved and must be zero.
        start[3] = 1;
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadPayloadStartPayload(start));
        start[3] = 0;
        start[0] = (byte)CLinkRpcFrameKind.Metadata;
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadPayloadStartPayload(start));
        start[0] = (byte)CLinkRpcFrameKind.Call;
        // uint.MaxValue in the length field at offset 4 is refused.
        BinaryPrimitives.WriteUInt32LittleEndian(start.AsSpan(4), uint.MaxValue);
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadPayloadStartPayload(start));

        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadPayloadChunkOffset(new byte[3]));
        // Offset 0xFFFFFFFF is refused on read, and -1 on write.
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadPayloadChunkOffset(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }));
        Assert.Throws<ArgumentOutOfRangeException>(() => CLinkRpcProtocol.WritePayloadChunkHeader(new byte[4], -1));
    }

    [Fact]
    public void HandshakeAndFramesRoundTripOverAStream()
    {
        using var stream = new MemoryStream();
        // The handshake and the frame share one stream and must be read back in the same order.
        CLinkRpcProtocol.WriteHandshake(stream, 4096, 1024, CLinkRpcProtocol.ControlProfileId, 1, ProfileData);
        CLinkRpcProtocol.WriteFrame(stream, CLinkRpcFrameKind.Response, 5, 6, "pong"u8);
        stream.Position = 0;

        var handshake = CLinkRpcProtocol.ValidateHandshake(CLinkRpcProtocol.ReadHandshake(stream), CLinkRpcProtocol.ControlProfileId);
        Assert.Equal(ProfileData, handshake.ProfileData);
        // The second argument is the largest frame accepted, here 4096.
        var header = CLinkRpcProtocol.DecodeFrame(CLinkRpcProtocol.ReadFrame(stream, 4096), out var payload);
        Assert.Equal(new CLinkRpcFrameHeader(CLinkRpcFrameKind.Response, 5, 6, 4), header);
        Assert.Equal("pong"u8.ToArray(), payload.ToArray());
    }

    [Fact]
    public void StreamReadsRefuseOversizedAndTruncatedInput()
    {
        var frame = CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.Call, 1, 1, new byte[100]);
        // A frame over the limit gives InvalidDataException, while a short stream gives
        // EndOfStreamException.
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadFrame(new MemoryStream(frame), frame.Length - 1));
        Assert.Throws<EndOfStreamException>(() => CLinkRpcProtocol.ReadFrame(new MemoryStream(frame, 0, frame.Length - 1), 4096));

        var handshake = CLinkRpcProtocol.CreateHandshake(4096, 1024, 1, 1, ProfileData);
        Assert.Throws<EndOfStreamException>(() => CLinkRpcProtocol.ReadHandshake(new MemoryStream(handshake, 0, handshake.Length - 1)));
        // The profile-data length at offset 28 is set past the limit, so it must be refused before
        // the data is read.
        BinaryPrimitives.WriteUInt16LittleEndian(handshake.AsSpan(28), CLinkRpcProtocol.MaxHandshakeProfileDataBytes + 1);
        Assert.Throws<InvalidDataException>(() => CLinkRpcProtocol.ReadHandshake(new MemoryStream(handshake)));
    }
}

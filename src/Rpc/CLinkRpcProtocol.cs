/*
 * Encodes and checks the CLinkRPC wire format, which is a handshake followed by length-prefixed
 * frames, all fields little-endian. On the send side, CreateFrame and WriteFrame check a frame
 * kind's size rules in GetFrameShapeError, then its body rules in GetFramePayloadError, and only
 * then write the 17-byte header and payload. On the receive side, ReadFrame only bounds the frame
 * length, so its bytes must then pass through ReadFrameHeader or DecodeFrame for the same checks.
 * The handshake splits the same way: ReadHandshake pulls the raw bytes and ValidateHandshake
 * checks the fields. Helpers build and parse error, stream-credit, payload-start and payload-chunk
 * bodies, and the class keeps no state.
 */
using System.Buffers.Binary;
using System.Text;

namespace LorraLia.CLink;

public static class CLinkRpcProtocol
{
    public const uint Magic = 0x4B4E4C43; // CLNK little-endian.
    /// <summary>
    /// Version 6 goes with CLinkRpcWireMode.Version6, and version 5 goes with Version5UnaryOnly,
    /// which allows no feature bits and only unary operations.
    /// </summary>
    public const byte Version = 6;
    public const byte UnaryCompatibilityVersion = 5;
    /// <summary>
    /// The handshake header is 40 bytes: magic, version, frame header size, handshake header size,
    /// frame and payload limits, profile id and version, profile data length, two reserved zero
    /// bytes and the 64-bit feature mask. With at most 512 bytes of profile data, MaxHandshakeSize
    /// is 552.
    /// </summary>
    public const int HandshakeHeaderSize = 40;
    public const int MaxHandshakeProfileDataBytes = 512;
    public const int MaxHandshakeSize = HandshakeHeaderSize + MaxHandshakeProfileDataBytes;
    /// <summary>
    /// The frame header holds the payload length (4 bytes), kind (1), correlation id (8) and
    /// operation id (4), which is 17 bytes. Exactly payload-length bytes follow it.
    /// </summary>
    public const int HeaderSize = 17;
    /// <summary>
    /// An Error or StreamCancel body starts with a signed status code and an unsigned UTF-8 message
    /// byte count, and the message bytes follow.
    /// </summary>
    public const int ErrorHeaderSize = 8;
    /// <summary>
    /// A PayloadStart body holds the target kind byte, three zero bytes, the total logical payload
    /// length as a uint, and a 64-bit stream sequence.
    /// </summary>
    public const int PayloadStartHeaderSize = 16;
    /// <summary>
    /// A PayloadChunk body starts with a uint byte offset into the logical payload, and the chunk
    /// bytes follow.
    /// </summary>
    public const int PayloadChunkHeaderSize = 4;
    /// <summary>
    /// A StreamCredit body holds item credits (uint), four reserved zero bytes and byte credits
    /// (ulong).
    /// </summary>
    public const int StreamCreditPayloadSize = 16;
    /// <summary>
    /// The Metadata header holds a version byte (1 to 3), a zero byte, a ushort entry count and
    /// four zero bytes.
    /// </summary>
    public const int MetadataHeaderSize = 8;
    /// <summary>
    /// Each metadata entry header holds a ushort key length, a ushort that must be zero and a uint
    /// value length, and the key bytes, then the value bytes, follow it.
    /// </summary>
    public const int MetadataEntryHeaderSize = 8;
    public const int MetadataMaxEntries = 64;
    /// <summary>
    /// This limit caps both the raw Metadata payload length and the computed header-list size in
    /// GetMetadataPayloadError.
    /// </summary>
    public const int MetadataMaxHeaderListSize = 8192;
    /// <summary>
    /// CreateHandshake and WriteHandshake advertise these bits unless told otherwise, and
    /// ValidateOperationFeatures needs Streaming and StreamCredit from a peer before any non-unary
    /// operation.
    /// </summary>
    public const CLinkRpcFeature DefaultFeatures =
        CLinkRpcFeature.PayloadChunking |
        CLinkRpcFeature.Streaming |
        CLinkRpcFeature.StreamCredit;

    /// <summary>
    /// ValidateHandshake compares these profile ids only when a caller passes one as
    /// expectedProfileId.
    /// </summary>
    public const ulong FridaRpcProfileId = 0x434C4E4B46524441UL; // ADRFKNLC little-endian.
    public const ulong ControlProfileId = 0x434C4E4B4354524CUL; // LRTCKNLC little-endian.
    public const ulong ExampleRpcProfileId = 0x434C4E4B44454D4FUL; // OMEDKNLC little-endian.
    public const uint ProfileVersion = 1;

    /// <summary>
    /// The frame helpers here carry the operation id as an opaque 32-bit value and never compare it
    /// with these constants.
    /// </summary>
    public const uint ControlOpenEndpointOperationId = 0xFFFFFE01;
    public const uint RecommendedTechnicalOperationMin = 0xFFFFFF00;
    public const uint RecommendedLogOperationId = 0xFFFFFF01;
    public const uint RecommendedGoodbyeOperationId = 0xFFFFFF02;

    /// <summary>
    /// Turns a payload length into a whole frame length, for example 100 into 117. Lengths above
    /// int.MaxValue - 17 are rejected so the sum cannot overflow int.
    /// </summary>
    public static int GetFrameSize(int payloadLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(payloadLength);
        if (payloadLength > int.MaxValue - HeaderSize) {
            throw new ArgumentOutOfRangeException(nameof(payloadLength), payloadLength, "CLinkRPC frame size exceeds int32 range.");
        }
        return HeaderSize + payloadLength;
    }

    /// <summary>
    /// Checks only the payload length against the kind, plus a nonzero correlation id for
    /// StreamCredit. It returns a message instead of throwing, so each caller picks its own
    /// exception type. Any kind byte that matches no listed member, such as an unknown value read
    /// off the wire, yields the unsupported-kind message.
    /// </summary>
    private static string? GetFrameShapeError(CLinkRpcFrameKind kind, ulong correlationId, int payloadLength)
    {
        return kind switch {
            CLinkRpcFrameKind.Call or CLinkRpcFrameKind.Response => null,
            CLinkRpcFrameKind.StreamItem => payloadLength >= sizeof(ulong)
                ? null
                : "CLinkRPC StreamItem payload must include an 8-byte sequence.",
            CLinkRpcFrameKind.StreamComplete => payloadLength == sizeof(ulong)
                ? null
                : "CLinkRPC StreamComplete payload must be exactly 8 bytes.",
            CLinkRpcFrameKind.Error or CLinkRpcFrameKind.StreamCancel => payloadLength >= ErrorHeaderSize
                ? null
                : "CLinkRPC error payload must include its 8-byte header.",
            CLinkRpcFrameKind.StreamCredit => correlationId == 0
                ? "CLinkRPC StreamCredit correlation id must be nonzero."
                : payloadLength == StreamCreditPayloadSize
                    ? null
                    : $"CLinkRPC StreamCredit payload must be exactly {StreamCreditPayloadSize} bytes.",
            CLinkRpcFrameKind.PayloadStart => payloadLength == PayloadStartHeaderSize
                ? null
                : $"CLinkRPC PayloadStart payload must be exactly {PayloadStartHeaderSize} bytes.",
            CLinkRpcFrameKind.PayloadChunk => payloadLength >= PayloadChunkHeaderSize
                ? null
                : $"CLinkRPC PayloadChunk payload must include its {PayloadChunkHeaderSize}-byte offset.",
            CLinkRpcFrameKind.PayloadComplete => payloadLength == 0
                ? null
                : "CLinkRPC PayloadComplete payload must be empty.",
            CLinkRpcFrameKind.Metadata => payloadLength >= MetadataHeaderSize && payloadLength <= MetadataMaxHeaderListSize
                ? null
                : $"CLinkRPC Metadata payload must be between {MetadataHeaderSize} and {MetadataMaxHeaderListSize} bytes.",
            _ => $"Unsupported minimal CLinkRPC frame kind: {kind}.",
        };
    }

    /// <summary>
    /// Must run only after GetFrameShapeError returned null. The slices and indexes here rely on
    /// the minimum lengths that check ensures: 8 bytes for errors, exactly 16 for PayloadStart and
    /// StreamCredit, and at least 8 for Metadata. Kinds without body rules return null.
    /// </summary>
    private static string? GetFramePayloadError(CLinkRpcFrameKind kind, ReadOnlySpan<byte> payload)
    {
        switch (kind) {
            case CLinkRpcFrameKind.Error or CLinkRpcFrameKind.StreamCancel:
                // The declared message length must equal the bytes after the 8-byte header
                // exactly, so a 12-byte payload must declare 4.
                return BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4)) != payload.Length - ErrorHeaderSize
                    ? "CLinkRPC error payload message length does not match its bytes."
                    : null;
            case CLinkRpcFrameKind.StreamCredit:
                // Reuses the public parser so writers and readers apply the same credit rules, and
                // the parser's exception message becomes the error string.
                try {
                    ReadStreamCreditPayload(payload);
                    return null;
                } catch (InvalidDataException exception) {
                    return exception.Message;
                }
            case CLinkRpcFrameKind.PayloadStart:
                if (payload[1] != 0 || payload[2] != 0 || payload[3] != 0) {
                    return "CLinkRPC PayloadStart reserved bytes must be zero.";
                }

                // The byte is cast without range checking, so any value other than Call, Response
                // or StreamItem falls to the error branch.
                var targetKind = (CLinkRpcFrameKind)payload[0];
                return targetKind is CLinkRpcFrameKind.Call or CLinkRpcFrameKind.Response or CLinkRpcFrameKind.StreamItem
                    ? null
                    : "CLinkRPC PayloadStart target kind must be Call, Response, or StreamItem.";
            case CLinkRpcFrameKind.Metadata:
                return GetMetadataPayloadError(payload);
            default:
                return null;
        }
    }

    /// <summary>
    /// Walks the entries in order, checking each entry header, key and value, keeping a running
    /// header-list size, and finally requiring that the entries end exactly at the payload end.
    /// </summary>
    private static string? GetMetadataPayloadError(ReadOnlySpan<byte> payload)
    {
        var version = payload[0];
        // Rejects a version outside 1 to 3, a nonzero byte 1, or nonzero bytes 4 to 7.
        if (version is < 1 or > 3 || payload[1] != 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4)) != 0) {
            return "CLinkRPC Metadata header is invalid.";
        }

        var entryCount = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(2, 2));
        // A block with zero entries is rejected, as is one with more than 64 entries.
        if (entryCount is > MetadataMaxEntries or 0) {
            return "CLinkRPC Metadata entry count is invalid.";
        }

        var cursor = MetadataHeaderSize;
        var headerListSize = 0;
        for (var index = 0; index < entryCount; index++) {
            // Makes sure all 8 entry-header bytes remain before any of them are read.
            if (payload.Length - cursor < MetadataEntryHeaderSize) {
                return "CLinkRPC Metadata entry header is truncated.";
            }

            var keyBytes = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(cursor, 2));
            var reserved = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(cursor + 2, 2));
            var valueBytes = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(cursor + 4, 4));
            cursor += MetadataEntryHeaderSize;

            // Adds the key and value lengths as a long, so a value length near uint.MaxValue
            // cannot wrap around before the truncation check below.
            var valueLength = (long)keyBytes + valueBytes;
            if (reserved != 0) {
                return "CLinkRPC Metadata entry reserved field is nonzero.";
            }
            // Once key and value are known to fit in the remaining bytes, valueBytes is at most
            // int.MaxValue, so the checked casts below cannot throw.
            if (valueLength > payload.Length - cursor) {
                return "CLinkRPC Metadata entry is truncated.";
            }

            var key = payload.Slice(cursor, keyBytes);
            var value = payload.Slice(cursor + keyBytes, checked((int)valueBytes));
            // A key must be non-empty and must not start with "grpc-". Every key byte must be a
            // lowercase letter, a digit, '-', '_' or '.'.
            if (key.IsEmpty || key.StartsWith("grpc-"u8)) {
                return "CLinkRPC Metadata key is invalid.";
            }
            foreach (var octet in key) {
                var valid = octet is >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9' ||
                            octet is (byte)'-' or (byte)'_' or (byte)'.';
                if (!valid) {
                    return "CLinkRPC Metadata key is invalid.";
                }
            }

            var storedValueLength = value.Length;
            // Values under keys ending in "-bin" may hold any bytes and count at their
            // base64-encoded length, so 5 bytes count as (5+2)/3*4 = 8. Other values must be
            // printable ASCII, 0x20 to 0x7E.
            if (key.EndsWith("-bin"u8)) {
                storedValueLength = checked(((value.Length + 2) / 3) * 4);
            } else {
                foreach (var octet in value) {
                    if (octet is < 0x20 or > 0x7E) {
                        return "CLinkRPC Metadata text value is invalid.";
                    }
                }
            }

            // Each entry adds its key length, counted value length and 32. For example, key "x-id"
            // with value "abc" adds 4 + 3 + 32 = 39. The block is rejected as soon as the total
            // passes 8192.
            headerListSize = checked(headerListSize + key.Length + storedValueLength + 32);
            if (headerListSize > MetadataMaxHeaderListSize) {
                return "CLinkRPC Metadata exceeds header-list limits.";
            }

            // Steps past the key and value bytes to the next entry header. A 4-byte key with a
            // 3-byte value moves the cursor 7 bytes here, after the 8 bytes of the entry header.
            cursor += checked((int)valueLength);
        }

        // After exactly entryCount entries, any leftover bytes make the block invalid.
        return cursor == payload.Length
            ? null
            : "CLinkRPC Metadata block has trailing bytes.";
    }

    /// <summary>
    /// Allocates exactly header plus payload bytes and leaves all checks to WriteFrame.
    /// </summary>
    public static byte[] CreateFrame(CLinkRpcFrameKind kind, ulong correlationId, uint operationId, scoped ReadOnlySpan<byte> payload)
    {
        var frame = new byte[GetFrameSize(payload.Length)];
        WriteFrame(frame, kind, correlationId, operationId, payload);
        return frame;
    }

    /// <summary>
    /// Writes only the fixed CLinkRPC frame header. The caller must already have
    /// written exactly <paramref name="payloadLength"/> payload bytes immediately
    /// after this header.
    /// </summary>
    public static void WriteFrameHeader(Span<byte> target, CLinkRpcFrameKind kind, ulong correlationId, uint operationId, int payloadLength)
    {
        // Runs only the size checks from GetFrameShapeError, because the payload is not passed in,
        // so body rules such as metadata key checks are not applied on this path. Negative lengths
        // are rejected first, so the checked uint cast cannot fail.
        ArgumentOutOfRangeException.ThrowIfNegative(payloadLength);
        if (target.Length < HeaderSize) {
            throw new ArgumentOutOfRangeException(nameof(target), target.Length, $"CLinkRPC frame header requires at least {HeaderSize} bytes.");
        }

        var shapeError = GetFrameShapeError(kind, correlationId, payloadLength);
        if (shapeError is not null) {
            throw new ArgumentOutOfRangeException(nameof(payloadLength), payloadLength, shapeError);
        }

        // Field offsets here must match those read in ReadFrameHeader and ReadFrame.
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(0, 4), checked((uint)payloadLength));
        target[4] = (byte)kind;
        BinaryPrimitives.WriteUInt64LittleEndian(target.Slice(5, 8), correlationId);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(13, 4), operationId);
    }

    public static void WriteFrame(Span<byte> target, CLinkRpcFrameKind kind, ulong correlationId, uint operationId, ReadOnlySpan<byte> payload)
    {
        // An undersized buffer throws ArgumentOutOfRangeException before anything is validated,
        // while a bad frame throws InvalidDataException. In both cases nothing is written to the
        // target.
        if (target.Length < GetFrameSize(payload.Length)) {
            throw new ArgumentOutOfRangeException(nameof(target), target.Length, "Destination buffer is too small for the CLinkRPC frame.");
        }

        var shapeError = GetFrameShapeError(kind, correlationId, payload.Length);
        var payloadError = shapeError is null ? GetFramePayloadError(kind, payload) : null;
        if (shapeError is not null || payloadError is not null) {
            throw new InvalidDataException(shapeError ?? payloadError!);
        }

        // WriteFrameHeader repeats the shape check, which has already passed at this point.
        WriteFrameHeader(target, kind, correlationId, operationId, payload.Length);
        // The payload goes right after the header, and target bytes past the frame size are left
        // untouched.
        payload.CopyTo(target.Slice(HeaderSize));
    }

    /// <summary>
    /// The source must be exactly one frame. Bytes beyond the declared payload length cause a
    /// length-mismatch error rather than being ignored.
    /// </summary>
    public static CLinkRpcFrameHeader ReadFrameHeader(scoped ReadOnlySpan<byte> source)
    {
        if (source.Length < HeaderSize) {
            throw new InvalidDataException($"CLinkRPC frame is too small: {source.Length} bytes.");
        }

        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(0, 4));
        // Computed as a long because the length field can be up to 0xFFFFFFFF, which would
        // overflow int arithmetic.
        var expectedSize = (long)HeaderSize + payloadLength;
        if (source.Length != expectedSize) {
            throw new InvalidDataException($"CLinkRPC frame length mismatch: header={payloadLength}, actual={source.Length - HeaderSize}.");
        }

        var kind = (CLinkRpcFrameKind)source[4];
        var correlationId = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(5, 8));
        var operationId = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(13, 4));
        // Once the length matches an int-sized span, payloadLength is at most int.MaxValue - 17,
        // so these checked casts cannot throw.
        var payload = source.Slice(HeaderSize, checked((int)payloadLength));
        var shapeError = GetFrameShapeError(kind, correlationId, checked((int)payloadLength));
        var payloadError = shapeError is null ? GetFramePayloadError(kind, payload) : null;
        if (shapeError is not null || payloadError is not null) {
            throw new InvalidDataException(shapeError ?? payloadError!);
        }

        return new CLinkRpcFrameHeader(kind, correlationId, operationId, checked((int)payloadLength));
    }

    public static CLinkRpcFrameHeader DecodeFrame(ReadOnlySpan<byte> source, out ReadOnlySpan<byte> payload)
    {
        var header = ReadFrameHeader(source);
        // The returned payload is a slice of source, so it stays valid only as long as the source
        // memory does.
        payload = source.Slice(HeaderSize, header.PayloadLength);
        return header;
    }

    /// <summary>
    /// Builds a handshake of 40 bytes plus the profile data. maxPayloadBytes may be zero and is not
    /// compared with maxPhysicalFrameBytes. Bytes 30 and 31 stay zero from the fresh array, which
    /// ValidateHandshake requires.
    /// </summary>
    public static byte[] CreateHandshake(
        int maxPhysicalFrameBytes,
        int maxPayloadBytes,
        ulong profileId,
        uint profileVersion,
        scoped ReadOnlySpan<byte> profileData = default,
        CLinkRpcWireMode wireMode = CLinkRpcWireMode.Version6,
        CLinkRpcFeature features = DefaultFeatures)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxPhysicalFrameBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(maxPayloadBytes);
        if (maxPhysicalFrameBytes < HeaderSize) {
            throw new ArgumentOutOfRangeException(nameof(maxPhysicalFrameBytes), maxPhysicalFrameBytes, $"CLinkRPC max physical frame size must be at least {HeaderSize} bytes.");
        }
        if (profileData.Length > MaxHandshakeProfileDataBytes) {
            throw new ArgumentOutOfRangeException(nameof(profileData), profileData.Length, $"CLinkRPC profile data exceeds {MaxHandshakeProfileDataBytes} bytes.");
        }

        // Called before allocating, so Version5UnaryOnly with any feature bit set throws without
        // building anything.
        var version = GetVersion(wireMode, features);
        var handshake = new byte[HandshakeHeaderSize + profileData.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(handshake.AsSpan(0, 4), Magic);
        handshake[4] = version;
        handshake[5] = HeaderSize;
        BinaryPrimitives.WriteUInt16LittleEndian(handshake.AsSpan(6, 2), HandshakeHeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(handshake.AsSpan(8, 4), checked((uint)maxPhysicalFrameBytes));
        BinaryPrimitives.WriteUInt32LittleEndian(handshake.AsSpan(12, 4), checked((uint)maxPayloadBytes));
        BinaryPrimitives.WriteUInt64LittleEndian(handshake.AsSpan(16, 8), profileId);
        BinaryPrimitives.WriteUInt32LittleEndian(handshake.AsSpan(24, 4), profileVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(handshake.AsSpan(28, 2), checked((ushort)profileData.Length));
        BinaryPrimitives.WriteUInt64LittleEndian(handshake.AsSpan(32, 8), (ulong)features);
        profileData.CopyTo(handshake.AsSpan(HandshakeHeaderSize));
        return handshake;
    }

    /// <summary>
    /// Checks a complete handshake, such as one from ReadHandshake, and returns its parsed fields.
    /// The overall size is checked before any other field is read, so every later read stays within
    /// bounds.
    /// </summary>
    public static CLinkRpcHandshake ValidateHandshake(
        scoped ReadOnlySpan<byte> payload,
        ulong? expectedProfileId = null,
        uint? expectedProfileVersion = null,
        CLinkRpcWireMode wireMode = CLinkRpcWireMode.Version6)
    {
        if (payload.Length < HandshakeHeaderSize) {
            throw new InvalidDataException($"CLinkRPC handshake is too small: {payload.Length} bytes.");
        }

        // The profile data length is read first because the exact expected size depends on it, for
        // example 40 + 12 = 52 bytes for 12 bytes of profile data.
        var profileDataLength = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(28, 2));
        if (profileDataLength > MaxHandshakeProfileDataBytes) {
            throw new InvalidDataException($"CLinkRPC profile data exceeds {MaxHandshakeProfileDataBytes} bytes.");
        }
        var expectedSize = HandshakeHeaderSize + profileDataLength;
        if (payload.Length != expectedSize) {
            throw new InvalidDataException($"CLinkRPC handshake length mismatch: header={profileDataLength}, actual={payload.Length - HandshakeHeaderSize}.");
        }

        var magic = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));
        var version = payload[4];
        var frameHeaderSize = payload[5];
        var handshakeHeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(6, 2));
        // The peer's version must match the local wire mode, so a version-6 handshake fails under
        // Version5UnaryOnly and a version-5 one fails under Version6.
        var expectedVersion = wireMode == CLinkRpcWireMode.Version6
            ? Version
            : UnaryCompatibilityVersion;
        if (magic != Magic || version != expectedVersion || frameHeaderSize != HeaderSize || handshakeHeaderSize != HandshakeHeaderSize) {
            throw new InvalidDataException("Unsupported CLinkRPC handshake.");
        }

        if (payload[30] != 0 || payload[31] != 0) {
            throw new InvalidDataException("CLinkRPC handshake reserved bytes must be zero.");
        }

        // In Version6 mode, any feature bits are accepted, including ones with no enum member, and
        // are returned as they are.
        var features = (CLinkRpcFeature)BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(32, 8));
        if (wireMode == CLinkRpcWireMode.Version5UnaryOnly && features != 0) {
            throw new InvalidDataException("CLinkRPC version 5 feature bits must be zero.");
        }

        var maxPhysicalFrameBytes = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4));
        var maxPayloadBytes = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(12, 4));
        var profileId = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(16, 8));
        var profileVersion = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(24, 4));
        // A null expectation skips the matching comparison.
        if (expectedProfileId is not null && profileId != expectedProfileId.Value) {
            throw new InvalidDataException($"CLinkRPC profile mismatch: expected 0x{expectedProfileId.Value:X16}, got 0x{profileId:X16}.");
        }
        if (expectedProfileVersion is not null && profileVersion != expectedProfileVersion.Value) {
            throw new InvalidDataException($"CLinkRPC profile version mismatch: expected {expectedProfileVersion.Value}, got {profileVersion}.");
        }

        var profileData = profileDataLength == 0
            ? Array.Empty<byte>()
            : payload.Slice(HandshakeHeaderSize, checked((int)profileDataLength)).ToArray();
        return new CLinkRpcHandshake(
            maxPhysicalFrameBytes,
            maxPayloadBytes,
            profileId,
            profileVersion,
            profileData,
            version,
            features);
    }

    /// <summary>
    /// Checks whether an operation kind may run against a peer that has already passed
    /// ValidateHandshake.
    /// </summary>
    public static void ValidateOperationFeatures(CLinkRpcHandshake peer, CLinkRpcOperationKind operationKind)
    {
        // Unary operations are allowed whatever the peer's version or features.
        if (operationKind == CLinkRpcOperationKind.Unary) {
            return;
        }
        if (peer.Version == UnaryCompatibilityVersion) {
            throw new InvalidDataException("CLinkRPC version 5 compatibility is unary-only.");
        }
        var required = CLinkRpcFeature.Streaming | CLinkRpcFeature.StreamCredit;
        // Both bits are required, so a peer advertising Streaming without StreamCredit is
        // rejected.
        if ((peer.Features & required) != required) {
            throw new InvalidDataException($"CLinkRPC streaming requires peer features {required}; peer advertised {peer.Features}.");
        }
    }

    /// <summary>
    /// Zeroes the reserved middle four bytes. At least one of the two credits must be nonzero,
    /// matching what ReadStreamCreditPayload accepts.
    /// </summary>
    public static void WriteStreamCreditPayload(Span<byte> target, uint itemCredits, ulong byteCredits)
    {
        if (target.Length < StreamCreditPayloadSize) {
            throw new ArgumentOutOfRangeException(nameof(target), target.Length, $"CLinkRPC StreamCredit requires {StreamCreditPayloadSize} bytes.");
        }
        if (itemCredits == 0 && byteCredits == 0) {
            throw new ArgumentOutOfRangeException(nameof(itemCredits), itemCredits, "CLinkRPC StreamCredit must grant item or byte credit.");
        }

        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(0, 4), itemCredits);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(4, 4), 0);
        BinaryPrimitives.WriteUInt64LittleEndian(target.Slice(8, 8), byteCredits);
    }

    /// <summary>
    /// Also used by GetFramePayloadError, so the rules here decide whether StreamCredit frames can
    /// be written or read at all.
    /// </summary>
    public static CLinkRpcStreamCredit ReadStreamCreditPayload(scoped ReadOnlySpan<byte> payload)
    {
        if (payload.Length != StreamCreditPayloadSize) {
            throw new InvalidDataException($"CLinkRPC StreamCredit payload must be exactly {StreamCreditPayloadSize} bytes.");
        }
        var reserved = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4));
        if (reserved != 0) {
            throw new InvalidDataException("CLinkRPC StreamCredit reserved field must be zero.");
        }
        var itemCredits = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));
        var byteCredits = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(8, 8));
        if (itemCredits == 0 && byteCredits == 0) {
            throw new InvalidDataException("CLinkRPC StreamCredit must grant item or byte credit.");
        }
        return new CLinkRpcStreamCredit(itemCredits, byteCredits);
    }

    /// <summary>
    /// Checks that a received StreamCredit frame belongs to the caller's stream and operation,
    /// parses it, and adds the grant to the caller's current totals. Nothing is stored here, so the
    /// caller must keep the returned totals, for example 3 items plus a grant of 2 giving a total
    /// of 5.
    /// </summary>
    public static CLinkRpcStreamCreditUpdate ValidateStreamCreditFrame(
        CLinkRpcFrameHeader header,
        scoped ReadOnlySpan<byte> payload,
        ulong expectedCorrelationId,
        uint expectedOperationId,
        uint currentItemCredits,
        ulong currentByteCredits)
    {
        if (header.Kind != CLinkRpcFrameKind.StreamCredit) {
            throw new InvalidDataException($"Expected StreamCredit, received {header.Kind}.");
        }
        // Zero is never a valid StreamCredit correlation id, even if the caller expects zero.
        if (header.CorrelationId == 0 || header.CorrelationId != expectedCorrelationId) {
            throw new InvalidDataException($"CLinkRPC StreamCredit correlation mismatch: expected {expectedCorrelationId}, received {header.CorrelationId}.");
        }
        if (header.OperationId != expectedOperationId) {
            throw new InvalidDataException($"CLinkRPC StreamCredit operation mismatch: expected {expectedOperationId}, received {header.OperationId}.");
        }

        var credit = ReadStreamCreditPayload(payload);
        uint totalItemCredits;
        ulong totalByteCredits;
        // Totals are checked for overflow, so 0xFFFFFFFF current item credits plus a grant of 1
        // becomes an InvalidDataException rather than wrapping around.
        try {
            totalItemCredits = checked(currentItemCredits + credit.ItemCredits);
            totalByteCredits = checked(currentByteCredits + credit.ByteCredits);
        } catch (OverflowException exception) {
            throw new InvalidDataException("CLinkRPC StreamCredit total overflow.", exception);
        }

        return new CLinkRpcStreamCreditUpdate(
            credit.ItemCredits,
            credit.ByteCredits,
            totalItemCredits,
            totalByteCredits);
    }

    /// <summary>
    /// Version6 yields 6 with any features, while Version5UnaryOnly yields 5 only when no feature
    /// bit is set. Any other mode value throws.
    /// </summary>
    private static byte GetVersion(CLinkRpcWireMode wireMode, CLinkRpcFeature features)
    {
        return wireMode switch {
            CLinkRpcWireMode.Version6 => Version,
            CLinkRpcWireMode.Version5UnaryOnly when features == 0 => UnaryCompatibilityVersion,
            CLinkRpcWireMode.Version5UnaryOnly => throw new ArgumentOutOfRangeException(nameof(features), features,
                "CLinkRPC version 5 feature bits must be zero."),
            _ => throw new ArgumentOutOfRangeException(nameof(wireMode), wireMode, "Unsupported CLinkRPC wire mode."),
        };
    }

    /// <summary>
    /// A null message is encoded as empty, which gives an 8-byte payload with a length of 0. The
    /// message "oops" gives 12 bytes with a declared length of 4.
    /// </summary>
    public static byte[] CreateErrorPayload(int statusCode, string? message)
    {
        var messageBytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
        var payload = new byte[ErrorHeaderSize + messageBytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), statusCode);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4, 4), checked((uint)messageBytes.Length));
        messageBytes.CopyTo(payload.AsSpan(ErrorHeaderSize));
        return payload;
    }

    /// <summary>
    /// Never throws on malformed input. It returns status 500 with a description instead, and,
    /// unlike frame validation, it allows bytes beyond the declared message.
    /// </summary>
    public static (int StatusCode, string Message) ReadErrorPayload(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < ErrorHeaderSize) {
            return (500, $"Malformed error payload: {payload.Length} bytes.");
        }

        var statusCode = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(0, 4));
        var messageLength = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4));
        // Compared as ulong so that a message length near uint.MaxValue cannot overflow the
        // addition.
        if (ErrorHeaderSize + (ulong)messageLength > (ulong)payload.Length) {
            return (500, $"Malformed error payload: {payload.Length} bytes.");
        }

        var message = messageLength == 0
            ? string.Empty
            : Encoding.UTF8.GetString(payload.Slice(ErrorHeaderSize, checked((int)messageLength)));
        return (statusCode, message);
    }

    /// <summary>
    /// Writes the logical payload metadata immediately before one or more PayloadChunk frames.
    /// </summary>
    public static void WritePayloadStartPayload(Span<byte> target, CLinkRpcFrameKind targetKind, int totalPayloadBytes, ulong streamSequence)
    {
        if (target.Length < PayloadStartHeaderSize) {
            throw new ArgumentOutOfRangeException(nameof(target), target.Length, $"Payload start requires at least {PayloadStartHeaderSize} bytes.");
        }
        if (targetKind is not (CLinkRpcFrameKind.Call or CLinkRpcFrameKind.Response or CLinkRpcFrameKind.StreamItem)) {
            throw new ArgumentOutOfRangeException(nameof(targetKind), targetKind, "Only call, response, and stream item payloads can be chunked.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(totalPayloadBytes);
        target[0] = (byte)targetKind;
        target[1] = 0;
        target[2] = 0;
        target[3] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(4, 4), checked((uint)totalPayloadBytes));
        BinaryPrimitives.WriteUInt64LittleEndian(target.Slice(8, 8), streamSequence);
    }

    /// <summary>
    /// Parses a 16-byte PayloadStart body with the same reserved-byte and target-kind rules used
    /// when validating frames. It additionally rejects a total length above int.MaxValue.
    /// </summary>
    public static CLinkRpcPayloadStart ReadPayloadStartPayload(scoped ReadOnlySpan<byte> payload)
    {
        if (payload.Length != PayloadStartHeaderSize) {
            throw new InvalidDataException($"CLinkRPC payload start is malformed: {payload.Length} bytes.");
        }
        if (payload[1] != 0 || payload[2] != 0 || payload[3] != 0) {
            throw new InvalidDataException("CLinkRPC payload start reserved bytes must be zero.");
        }

        var targetKind = (CLinkRpcFrameKind)payload[0];
        if (targetKind is not (CLinkRpcFrameKind.Call or CLinkRpcFrameKind.Response or CLinkRpcFrameKind.StreamItem)) {
            throw new InvalidDataException($"Unsupported CLinkRPC chunk target kind: {targetKind}.");
        }

        var totalPayloadBytes = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4));
        if (totalPayloadBytes > int.MaxValue) {
            throw new InvalidDataException($"CLinkRPC payload start length exceeds int32 range: {totalPayloadBytes}.");
        }

        var streamSequence = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(8, 8));
        return new CLinkRpcPayloadStart(targetKind, checked((int)totalPayloadBytes), streamSequence);
    }

    /// <summary>
    /// Writes only the byte offset of a logical payload chunk. The chunk bytes
    /// must then be written immediately after these four bytes in the frame buffer.
    /// </summary>
    public static void WritePayloadChunkHeader(Span<byte> target, int payloadOffset)
    {
        if (target.Length < PayloadChunkHeaderSize) {
            throw new ArgumentOutOfRangeException(nameof(target), target.Length, $"Payload chunk requires at least {PayloadChunkHeaderSize} bytes.");
        }
        ArgumentOutOfRangeException.ThrowIfNegative(payloadOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(0, 4), checked((uint)payloadOffset));
    }

    /// <summary>
    /// Returns the offset alone. It is not compared with any PayloadStart total here.
    /// </summary>
    public static int ReadPayloadChunkOffset(scoped ReadOnlySpan<byte> payload)
    {
        if (payload.Length < PayloadChunkHeaderSize) {
            throw new InvalidDataException($"CLinkRPC payload chunk is too small: {payload.Length} bytes.");
        }
        var payloadOffset = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));
        if (payloadOffset > int.MaxValue) {
            throw new InvalidDataException($"CLinkRPC payload chunk offset exceeds int32 range: {payloadOffset}.");
        }
        return checked((int)payloadOffset);
    }

    /// <summary>
    /// Builds and checks the whole handshake in memory first, so invalid arguments throw before any
    /// byte reaches the stream. The stream is not flushed.
    /// </summary>
    public static void WriteHandshake(
        Stream target,
        int maxPhysicalFrameBytes,
        int maxPayloadBytes,
        ulong profileId,
        uint profileVersion,
        scoped ReadOnlySpan<byte> profileData = default,
        CLinkRpcWireMode wireMode = CLinkRpcWireMode.Version6,
        CLinkRpcFeature features = DefaultFeatures)
    {
        ArgumentNullException.ThrowIfNull(target);
        var handshake = CreateHandshake(maxPhysicalFrameBytes, maxPayloadBytes, profileId, profileVersion, profileData, wireMode, features);
        target.Write(handshake);
    }

    /// <summary>
    /// Reads the 40-byte header and then the declared profile data. It checks only the profile
    /// length, so magic, version and the other fields are checked only by ValidateHandshake.
    /// </summary>
    public static byte[] ReadHandshake(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var handshake = new byte[HandshakeHeaderSize];
        ReadExactly(source, handshake, "handshake");
        var profileDataLength = BinaryPrimitives.ReadUInt16LittleEndian(handshake.AsSpan(28, 2));
        if (profileDataLength > MaxHandshakeProfileDataBytes) {
            throw new InvalidDataException($"CLinkRPC profile data exceeds {MaxHandshakeProfileDataBytes} bytes.");
        }
        if (profileDataLength == 0) {
            return handshake;
        }
        // Array.Resize keeps the 40 header bytes already read, and the profile data is read into
        // the space after them.
        Array.Resize(ref handshake, HandshakeHeaderSize + profileDataLength);
        ReadExactly(source, handshake.AsSpan(HandshakeHeaderSize, profileDataLength), "handshake profile data");
        return handshake;
    }

    /// <summary>
    /// CreateFrame runs all frame checks before the single Write, so an invalid frame writes
    /// nothing.
    /// </summary>
    public static void WriteFrame(Stream target, CLinkRpcFrameKind kind, ulong correlationId, uint operationId, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(target);
        var frame = CreateFrame(kind, correlationId, operationId, payload);
        target.Write(frame);
    }

    /// <summary>
    /// Returns one raw frame whose kind and body have not been checked. Callers pass it to
    /// DecodeFrame or ReadFrameHeader before trusting its contents.
    /// </summary>
    public static byte[] ReadFrame(Stream source, int maxPhysicalFrameBytes)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (maxPhysicalFrameBytes < HeaderSize) {
            throw new ArgumentOutOfRangeException(nameof(maxPhysicalFrameBytes), maxPhysicalFrameBytes, $"CLinkRPC max physical frame size must be at least {HeaderSize} bytes.");
        }

        var header = new byte[HeaderSize];
        ReadExactly(source, header, "frame header");
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
        var frameLength = (long)HeaderSize + payloadLength;
        // The length is checked before the payload buffer is allocated. Using a long keeps a
        // 0xFFFFFFFF length from overflowing, and passing the check makes the checked int cast
        // below safe.
        if (frameLength > maxPhysicalFrameBytes) {
            throw new InvalidDataException($"CLinkRPC frame length {frameLength} exceeds limit {maxPhysicalFrameBytes}.");
        }

        var frame = new byte[checked((int)frameLength)];
        header.CopyTo(frame, 0);
        ReadExactly(source, frame.AsSpan(HeaderSize), "frame payload");
        return frame;
    }

    /// <summary>
    /// Rethrows end of stream with the name of the part being read, keeping the original exception
    /// as the inner one. Other stream exceptions pass through unchanged.
    /// </summary>
    private static void ReadExactly(Stream source, Span<byte> buffer, string operation)
    {
        try {
            source.ReadExactly(buffer);
        } catch (EndOfStreamException exception) {
            throw new EndOfStreamException($"Unexpected end of stream while reading CLinkRPC {operation}.", exception);
        }
    }
}

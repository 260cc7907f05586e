/*
 * Encodes and decodes the OpenEndpoint request and response as fixed little-endian binary layouts.
 * A request is exactly 20 bytes: a u64 profile id at 0, then u32 fields for version at 8, lane
 * count at 12 and flags at 16. A response is a u32 URL count followed, for each URL, by a u32 byte
 * length and that many UTF-8 bytes. Readers reject any payload that does not match its layout
 * exactly, including wrong lengths, zero counts, truncation and trailing bytes, by throwing
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace LorraLia.CLink;

public readonly record struct CLinkControlOpenEndpointRequest(
    ulong RequestedProfileId,
    uint RequestedProfileVersion,
    uint LaneCount,
    uint Flags);

/// <summary>
/// Static OpenEndpoint payload helpers. These methods are protocol only: callers
/// still send and receive the request and response themselves.
/// </summary>
public static class CLinkControlProtocol
{
    /// <summary>
    /// 8 + 4 + 4 + 4 bytes for the id, version, lane count and flags.
    /// </summary>
    public const int OpenEndpointRequestSize = 20;
    /// <summary>
    /// Decoding with this encoding throws on invalid byte sequences instead of substituting
    /// replacement characters, so a corrupt URL is reported rather than changed.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static void WriteOpenEndpointRequest(
        Span<byte> target,
        ulong requestedProfileId,
        uint requestedProfileVersion,
        uint laneCount,
        uint flags = 0)
    {
        // The span must be the exact size, not just large enough, so no stray bytes are left after
        // the request.
        if (target.Length != OpenEndpointRequestSize)
        {
            throw new ArgumentException(
                $"OpenEndpoint request must be exactly {OpenEndpointRequestSize} bytes.",
                nameof(target));
        }

        // Zero lanes is rejected on writing as well as reading, so both sides enforce the same
        // rule.
        if (laneCount == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(laneCount), laneCount, "Lane count must be positive.");
        }

        BinaryPrimitives.WriteUInt64LittleEndian(target[..8], requestedProfileId);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(8, 4), requestedProfileVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(12, 4), laneCount);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(16, 4), flags);
    }

    public static CLinkControlOpenEndpointRequest ReadOpenEndpointRequest(ReadOnlySpan<byte> source)
    {
        if (source.Length != OpenEndpointRequestSize)
        {
            throw new InvalidDataException($"OpenEndpoint request length must be {OpenEndpointRequestSize}, got {source.Length}.");
        }

        // The lane count is read and checked before the other fields are decoded.
        var laneCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(12, 4));
        if (laneCount == 0)
        {
            throw new InvalidDataException("OpenEndpoint lane count must be positive.");
        }

        return new CLinkControlOpenEndpointRequest(
            BinaryPrimitives.ReadUInt64LittleEndian(source[..8]),
            BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(8, 4)),
            laneCount,
            BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(16, 4)));
    }

    public static byte[] CreateOpenEndpointResponse(IReadOnlyList<string> urls)
    {
        ArgumentNullException.ThrowIfNull(urls);
        if (urls.Count == 0)
        {
            throw new ArgumentException("At least one endpoint URL is required.", nameof(urls));
        }

        // Every URL is encoded first so the exact total is known before allocating. For example,
        // ["ab"] gives 4 + 4 + 2 = 10 bytes.
        var encodedUrls = new byte[urls.Count][];
        var total = 4;
        for (var index = 0; index < urls.Count; index++)
        {
            // Null, empty and whitespace-only URLs are all refused on writing.
            if (string.IsNullOrWhiteSpace(urls[index]))
            {
                throw new ArgumentException("Endpoint URL must not be empty.", nameof(urls));
            }

            encodedUrls[index] = Encoding.UTF8.GetBytes(urls[index]);
            // checked turns a total past int.MaxValue into an OverflowException instead of
            // wrapping.
            total = checked(total + 4 + encodedUrls[index].Length);
        }

        // Leaving the array uninitialized works because the loop below writes every byte: 4 count
        // bytes plus 4 + length for each URL adds up to total.
        var response = GC.AllocateUninitializedArray<byte>(total);
        BinaryPrimitives.WriteUInt32LittleEndian(response.AsSpan(0, 4), checked((uint)encodedUrls.Length));
        var offset = 4;
        foreach (var encoded in encodedUrls)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(response.AsSpan(offset, 4), checked((uint)encoded.Length));
            offset += 4;
            encoded.CopyTo(response.AsSpan(offset));
            offset += encoded.Length;
        }

        return response;
    }

    public static IReadOnlyList<string> ReadOpenEndpointResponse(ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            throw new InvalidDataException("OpenEndpoint response is too small.");
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(source[..4]);
        if (count == 0)
        {
            throw new InvalidDataException("OpenEndpoint response must contain at least one URL.");
        }
        // Each URL needs at least its 4-byte length prefix, so this caps the count before the
        // array is allocated. A 10-byte payload allows (10 - 4) / 4 = 1 URL, so a claimed count of
        // 2 is rejected.
        if (count > (uint)((source.Length - 4) / 4))
        {
            throw new InvalidDataException("OpenEndpoint response URL count is impossible for the payload size.");
        }

        var urls = new string[checked((int)count)];
        var offset = 4;
        for (var index = 0; index < urls.Length; index++)
        {
            if (source.Length - offset < 4)
            {
                throw new InvalidDataException("OpenEndpoint response URL length is truncated.");
            }

            // The unchecked cast makes lengths of 2^31 and above negative, so the length <= 0 test
            // rejects them together with zero-length URLs. Whitespace-only URLs still pass here.
            var length = unchecked((int)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4)));
            offset += 4;
            if (length <= 0 || source.Length - offset < length)
            {
                throw new InvalidDataException("OpenEndpoint response URL payload is malformed.");
            }

            try
            {
                urls[index] = StrictUtf8.GetString(source.Slice(offset, length));
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("OpenEndpoint response URL is not valid UTF-8.", exception);
            }
            offset += length;
        }

        // Every byte must belong to a declared URL; any bytes left over are an error.
        if (offset != source.Length)
        {
            throw new InvalidDataException($"OpenEndpoint response has {source.Length - offset} trailing byte(s).");
        }

        return urls;
    }
}

using LorraLia.CLink;

namespace LorraLia.CLink.Tests;

public class ControlProtocolTests
{
    [Fact]
    public void OpenEndpointRequestAndResponseRoundTrip()
    {
        var request = new byte[CLinkControlProtocol.OpenEndpointRequestSize];
        // The final argument must be nonzero; the refusal test shows 0 throwing.
        CLinkControlProtocol.WriteOpenEndpointRequest(request, CLinkRpcProtocol.FridaRpcProfileId, 2, 4, 1);
        Assert.Equal(
            new CLinkControlOpenEndpointRequest(CLinkRpcProtocol.FridaRpcProfileId, 2, 4, 1),
            CLinkControlProtocol.ReadOpenEndpointRequest(request));

        // The non-ASCII entry makes the round trip cover multi-byte UTF-8.
        var urls = new[] { "clink://a/1", "mem://pid/1/0x10?blockSize=256", "ü" };
        Assert.Equal(urls, CLinkControlProtocol.ReadOpenEndpointResponse(CLinkControlProtocol.CreateOpenEndpointResponse(urls)));
    }

    [Fact]
    public void BadOpenEndpointRequestIsRefused()
    {
        // 19 bytes is refused as too small, while 20 bytes passes the size check and fails only on
        // the zero final argument.
        Assert.Throws<ArgumentException>(() => CLinkControlProtocol.WriteOpenEndpointRequest(new byte[19], 1, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => CLinkControlProtocol.WriteOpenEndpointRequest(new byte[20], 1, 1, 0));
        // Reading refuses a 21-byte buffer for its length, and a zeroed 20-byte buffer for its
        // content.
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointRequest(new byte[21]));
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointRequest(new byte[20]));
    }

    [Fact]
    public void BadOpenEndpointResponseIsRefused()
    {
        // Building refuses both an empty list and a whitespace-only URL.
        Assert.Throws<ArgumentException>(() => CLinkControlProtocol.CreateOpenEndpointResponse(Array.Empty<string>()));
        Assert.Throws<ArgumentException>(() => CLinkControlProtocol.CreateOpenEndpointResponse(new[] { " " }));

        var response = CLinkControlProtocol.CreateOpenEndpointResponse(new[] { "clink://a", "clink://b" });
        // Each truncation length cuts the response at a different point, and every one must be
        // detected.
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointResponse(response.AsSpan(0, 3)));
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointResponse(new byte[4]));
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointResponse(response.AsSpan(0, 6)));
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointResponse(response.AsSpan(0, 15)));
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointResponse(response.AsSpan(0, 19)));
        var overlong = CLinkControlProtocol.CreateOpenEndpointResponse(new[] { "clink://a" });
        // Patching this one byte must make an otherwise valid response unreadable.
        overlong[7] = 0x80;
        Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointResponse(overlong));
        var trailing = Assert.Throws<InvalidDataException>(
            () => CLinkControlProtocol.ReadOpenEndpointResponse(response.Concat(new byte[2]).ToArray()));
        // The message reports the number of extra bytes, here 2.
        Assert.Contains("2 trailing", trailing.Message);

        var notUtf8 = CLinkControlProtocol.CreateOpenEndpointResponse(new[] { "a" });
        // 0xFF never occurs in valid UTF-8; the decoder failure is wrapped, so callers catch only
        // InvalidDataException.
        notUtf8[8] = 0xFF;
        Assert.IsType<System.Text.DecoderFallbackException>(
            Assert.Throws<InvalidDataException>(() => CLinkControlProtocol.ReadOpenEndpointResponse(notUtf8)).InnerException);
    }
}

using System.Runtime.CompilerServices;
using System.Text;
using LorraLia.CLink;

namespace LorraLia.CLink.Tests;

public class TransportTests
{
    /// <summary>
    /// Generous bound for operations expected to succeed.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Kept small because it is only used where a timeout is the expected result.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(50);

    [Fact]
    public void GetVersionReportsTheNativeAbi()
    {
        var version = CLinkRuntime.GetVersion();
        // Pins the native ABI version; a library built for another ABI fails here.
        Assert.Equal(7u, version.AbiVersion);
        // The sum is nonzero only if at least one version component is.
        Assert.NotEqual(0u, version.Major + version.Minor + version.Patch);
    }

    [Fact]
    public void ListenerOpensOnAMemoryDescriptorAddress()
    {
        using var block = CLinkMemoryDescriptorBlock.Allocate();
        using var runtime = CLinkRuntime.Create();
        using var listener = runtime.OpenListener(new CLinkListenerOptions { Address = block.Address });
        using var session = runtime.OpenSession(new CLinkSessionOptions { Address = block.Address });
        Assert.Equal(block.Address, session.Info.Address);
    }

    [Fact]
    public void ListenerRefusesAnEmptyOrHeldAddressUntilItIsFreed()
    {
        using var runtime = CLinkRuntime.Create();
        // An empty address is refused with a status, not an exception, and the out value stays
        // null.
        Assert.Equal(CLinkStatus.InvalidArgument, runtime.TryOpenListener(new CLinkListenerOptions { Address = "" }, out var none));
        Assert.Null(none);

        var address = NewAddress();
        var listener = runtime.OpenListener(new CLinkListenerOptions { Address = address });
        var refused = Assert.Throws<InvalidOperationException>(
            () => runtime.OpenListener(new CLinkListenerOptions { Address = address }));
        // The throwing form names the native call and the status in its message.
        Assert.Contains("clink_listener_open_ex", refused.Message);
        Assert.Contains(nameof(CLinkStatus.Busy), refused.Message);

        listener.Dispose();
        // Once the holder is disposed, the address can be claimed again.
        runtime.OpenListener(new CLinkListenerOptions { Address = address }).Dispose();
    }

    [Fact]
    public void SessionsAreAcceptedWithTheirInfoAndHeartbeat()
    {
        var address = NewAddress();
        using var runtime = CLinkRuntime.Create();
        using var listener = runtime.OpenListener(new CLinkListenerOptions { Address = address });
        // Accepting with no pending client returns WouldBlock instead of blocking.
        Assert.Equal(CLinkStatus.WouldBlock, listener.AcceptSessionTry(out _, out _));

        using var client = runtime.OpenSession(
            new CLinkSessionOptions { Address = address, ClientInstanceIdLow = 11, ClientInstanceIdHigh = 22 });
        Assert.Equal(CLinkStatus.Ok, listener.AcceptSessionTry(out var server, out var serverInfo));
        Assert.Equal(
            (client.Info.SessionId, client.Info.SessionEpoch, 11UL, 22UL, address),
            (serverInfo.SessionId, serverInfo.SessionEpoch, serverInfo.ClientInstanceIdLow, serverInfo.ClientInstanceIdHigh, server!.Info.Address));
        Assert.True(serverInfo.MaxChannels > 0);
        Assert.Equal(address, client.Info.Address);
        Assert.Equal(CLinkStatus.Ok, client.Heartbeat());
        server.Dispose();
        // Disposing the server end of a session makes the client's heartbeat report PeerClosed.
        Assert.Equal(CLinkStatus.PeerClosed, client.Heartbeat());

        // The listener keeps accepting after a session closes, and the new session gets a
        // different id.
        using var waited = runtime.OpenSessionWait(new CLinkSessionOptions { Address = address }, Wait);
        Assert.Equal(CLinkStatus.Ok, listener.AcceptSessionWait(Wait, out var second, out var secondInfo));
        using (second)
        {
            Assert.Equal(waited.Info.SessionId, secondInfo.SessionId);
            Assert.NotEqual(client.Info.SessionId, secondInfo.SessionId);
        }
    }

    [Fact]
    public void ConnectionsInASessionAreAcceptedWithChannelInfo()
    {
        var address = NewAddress();
        using var runtime = CLinkRuntime.Create();
        using var listener = runtime.OpenListener(new CLinkListenerOptions { Address = address });
        using var session = runtime.OpenSession(new CLinkSessionOptions { Address = address });
        Assert.Equal(CLinkStatus.WouldBlock, listener.AcceptTry(out _, out _));

        using var first = session.OpenConnection();
        Assert.Equal(CLinkStatus.Ok, session.TryOpenConnection(new CLinkConnectionOptions(), out var second, out var secondInfo));
        using var third = session.OpenConnection();
        Assert.Equal(CLinkStatus.Ok, listener.AcceptTry(out var firstServer, out var firstAccept));
        Assert.Equal(CLinkStatus.Ok, listener.AcceptWait(Wait, out var secondServer, out var secondAccept));
        Assert.Equal(CLinkStatus.Ok, listener.AcceptConnectionWait(Wait, out var thirdServer, out var thirdAccept));
        using (second)
        using (firstServer)
        using (secondServer)
        using (thirdServer)
        {
            Assert.Equal(session.Info.SessionId, firstAccept.Session.SessionId);
            // The first accept already counts 3 channels because all three were opened before any
            // accept.
            Assert.Equal(3u, firstAccept.Session.ActiveChannels);
            // Connections are accepted in the order they were opened, whichever accept form is
            // used.
            Assert.Equal(
                new[] { first.ChannelInfo.ChannelId, secondInfo.ChannelId, third.ChannelInfo.ChannelId },
                new[] { firstAccept.Channel.ChannelId, secondAccept.Channel.ChannelId, thirdAccept.Channel.ChannelId });
            Assert.Equal(3, new[] { first, second!, third }.Select(connection => connection.ChannelInfo.ChannelId).Distinct().Count());
            Assert.Equal(session.Info.SessionId, first.ChannelInfo.SessionId);
            Assert.True(first.ChannelInfo.MaxPacketSize > 0);
            Assert.Equal(first.ChannelInfo.MaxPacketSize, firstServer!.ChannelInfo.MaxPacketSize);
            Assert.Equal(address, first.ChannelInfo.Address);
            Assert.Equal(address, firstServer.ChannelInfo.Address);
        }
    }

    [Fact]
    public void PeerConnectionIsOpenedWithItsSessionAndAccepted()
    {
        var address = NewAddress();
        using var runtime = CLinkRuntime.Create();
        using var listener = runtime.OpenPeerListener(new CLinkListenerOptions { Address = address }, Wait);
        // Opens a session and a connection in one call. The peer listener hands back both the
        // session and the channel info.
        using var client = runtime.OpenConnectionWait(new CLinkSessionOptions { Address = address, ClientInstanceIdLow = 5 }, Wait);
        Assert.Equal(CLinkStatus.Ok, listener.AcceptConnectionWait(Wait, out var server, out var accepted));
        using (server)
        {
            Assert.Equal(client.ChannelInfo.SessionId, accepted.Session.SessionId);
            Assert.Equal(5UL, accepted.Session.ClientInstanceIdLow);
            Assert.Equal(client.ChannelInfo.ChannelId, server!.ChannelInfo.ChannelId);
            Assert.Equal(CLinkStatus.Ok, client.TrySend("peer"u8));
            Assert.Equal(CLinkStatus.Ok, server.ReceiveWait(new byte[8], out var length, Wait));
            Assert.Equal(4UL, length);
        }
    }

    [Fact]
    public void MessagesArriveWholeAndInOrderBothWays()
    {
        using var link = new Link(NewAddress());
        // Indexes 0..2999 wrap through byte values 0..255. That makes a 3000-byte payload that
        // still fits the 4096-byte receive buffer.
        var large = Enumerable.Range(0, 3000).Select(index => (byte)index).ToArray();
        Assert.Equal(CLinkStatus.Ok, link.Client.TrySend("one"u8));
        Assert.Equal(CLinkStatus.Ok, link.Client.SendWait(large, Wait));
        // A zero-length message is delivered as a real message of length 0, not dropped.
        Assert.Equal(CLinkStatus.Ok, link.Client.TrySend(ReadOnlySpan<byte>.Empty));

        var buffer = new byte[4096];
        Assert.Equal(CLinkStatus.Ok, link.Server.TryReceive(buffer, out var length));
        Assert.Equal("one"u8.ToArray(), buffer[..(int)length]);
        Assert.Equal(CLinkStatus.Ok, link.Server.ReceiveWait(buffer, out length, Wait));
        Assert.Equal(large, buffer[..(int)length]);
        Assert.Equal(CLinkStatus.Ok, link.Server.ReceiveWait(buffer, out length, Wait));
        Assert.Equal(0UL, length);

        Assert.Equal(CLinkStatus.Ok, link.Server.SendWait("back"u8, Wait));
        Assert.Equal(CLinkStatus.Ok, link.Client.ReceiveWait(buffer, out length, Wait));
        Assert.Equal("back"u8.ToArray(), buffer[..(int)length]);
    }

    [Fact]
    public void MessageStatusesReportEmptyTooSmallTooLargeAndPeerClosed()
    {
        using var link = new Link(NewAddress());
        var buffer = new byte[16];
        Assert.Equal(CLinkStatus.WouldBlock, link.Server.TryReceive(buffer, out _));
        Assert.Equal(CLinkStatus.Timeout, link.Server.ReceiveWait(buffer, out _, Short));

        Assert.Equal(CLinkStatus.Ok, link.Client.TrySend(new byte[40]));
        // BufferTooSmall reports the required size through the length and leaves the message
        // queued, so a retry with that size succeeds.
        Assert.Equal(CLinkStatus.BufferTooSmall, link.Server.TryReceive(buffer, out var needed));
        Assert.Equal(40UL, needed);
        Assert.Equal(CLinkStatus.Ok, link.Server.ReceiveWait(new byte[needed], out var length, Wait));
        Assert.Equal(40UL, length);

        // MaxPacketSize + 1 is the smallest oversized payload. Both the try and wait forms refuse
        // it instead of waiting.
        var tooLarge = new byte[link.Client.ChannelInfo.MaxPacketSize + 1];
        Assert.Equal(CLinkStatus.MessageTooLarge, link.Client.TrySend(tooLarge));
        Assert.Equal(CLinkStatus.MessageTooLarge, link.Client.SendWait(tooLarge, Wait));

        Assert.Equal(CLinkStatus.Ok, link.Client.TrySend("last"u8));
        link.Client.Dispose();
        Assert.Equal(CLinkStatus.Ok, link.Server.TryReceive(buffer, out length));
        Assert.Equal(4UL, length);
        // Messages sent before the peer closed are still delivered. PeerClosed appears only once
        // the queue is empty.
        Assert.Equal(CLinkStatus.PeerClosed, link.Server.TryReceive(buffer, out _));
        Assert.Equal(CLinkStatus.PeerClosed, link.Server.ReceiveWait(buffer, out _, Wait));
        Assert.Equal(CLinkStatus.PeerClosed, link.Server.TrySend("x"u8));
    }

    [Fact]
    public void TypedValuesAndStringsRoundTrip()
    {
        using var link = new Link(NewAddress());
        var value = (Id: 42L, Ratio: 0.5);
        link.Client.Write(value, Wait);
        // The same non-ASCII text goes once with the default encoding and once as UTF-16. Each
        // read must use the writer's encoding.
        link.Client.WriteString("héllo", Wait);
        link.Client.WriteString("héllo", Wait, Encoding.Unicode);

        Assert.Equal(value, link.Server.Read<(long, double)>(Wait));
        Assert.Equal("héllo", link.Server.ReadString(Wait));
        Assert.Equal("héllo", link.Server.ReadString(Wait, encoding: Encoding.Unicode));
    }

    [Fact]
    public void TypedReadsRefuseOversizedOrMisSizedMessages()
    {
        using var link = new Link(NewAddress());
        link.Client.WriteString("too long", Wait);
        // The size check throws before the message is consumed, so the next read still gets all 8
        // bytes.
        var overLimit = Assert.Throws<InvalidOperationException>(() => link.Server.ReadString(Wait, maxByteCount: 4));
        Assert.Contains("required 8 bytes", overLimit.Message);
        Assert.Equal("too long", link.Server.ReadString(Wait));

        link.Client.Write((short)1, Wait);
        Assert.Throws<InvalidDataException>(() => link.Server.Read<long>(Wait));
        // This timeout shows the 2-byte message was consumed by the failed read above. A Read
        // timeout surfaces as an InvalidOperationException whose message names the status.
        Assert.Contains("Timeout", Assert.Throws<InvalidOperationException>(() => link.Server.Read<long>(Short)).Message);
    }

    [Fact]
    public void ScopedMessagesAreWrittenAndReadInPlace()
    {
        using var link = new Link(NewAddress());
        // The first argument is the payload length. Writer's CopyTo throws if its bytes exceed it.
        Assert.Equal(CLinkStatus.Ok, link.Client.TrySendScoped(5, new Writer("hello"u8.ToArray())));
        var reader = new Reader();
        Assert.Equal(CLinkStatus.Ok, link.Server.TryReceiveScoped(reader, out var length));
        // ReadOnlySpan is a ref struct and cannot be stored, so Reader copies the payload out.
        Assert.Equal((5UL, "hello"), (length, Encoding.ASCII.GetString(reader.Received!)));

        using (var lease = link.Server.DangerousAddRefLease())
        {
            Assert.Equal(CLinkStatus.Ok, lease.TrySendScoped(2, new Writer("ok"u8.ToArray())));
        }
        Assert.Equal(CLinkStatus.Ok, link.Client.TryReceive(new byte[2], out length));
        // Disposing the lease leaves the connection open. Receiving returns WouldBlock, not
        // ObjectDisposedException.
        Assert.Equal(CLinkStatus.WouldBlock, link.Server.TryReceiveScoped(reader, out _));
    }

    [Fact]
    public void ScopedCallbackExceptionsComeBackAsInvalidOperation()
    {
        using var link = new Link(NewAddress());
        var failing = new Failing();
        var sendFailure = Assert.Throws<InvalidOperationException>(() => link.Client.TrySendScoped(3, failing));
        Assert.Same(failing.Thrown, sendFailure.InnerException);
        // A throwing writer callback sends nothing, and the exception is wrapped with the original
        // as InnerException.
        Assert.Equal(CLinkStatus.WouldBlock, link.Server.TryReceive(new byte[8], out _));

        Assert.Equal(CLinkStatus.Ok, link.Client.TrySend("abc"u8));
        var receiveFailure = Assert.Throws<InvalidOperationException>(() => link.Server.TryReceiveScoped(failing, out _));
        Assert.Same(failing.Thrown, receiveFailure.InnerException);

        // After both callback failures the connection still carries scoped messages.
        Assert.Equal(CLinkStatus.Ok, link.Client.TrySendScoped(2, new Writer("ok"u8.ToArray())));
        Assert.Equal(CLinkStatus.Ok, link.Server.TryReceiveScoped(new Reader(), out var length));
        Assert.Equal(2UL, length);
    }

    [Fact]
    public void DisposeCancelsWaitsOnOtherThreadsAndClosesTheHandle()
    {
        using var link = new Link(NewAddress());
        // Disposing from another thread ends an infinite wait with a non-Ok status.
        AssertEndsWhenDisposed(() => link.Server.ReceiveWait(new byte[8], out _, Timeout.InfiniteTimeSpan), link.Server);
        AssertEndsWhenDisposed(() => link.Listener.AcceptSessionWait(Timeout.InfiniteTimeSpan, out _, out _), link.Listener);
        Assert.Equal(CLinkStatus.PeerClosed, link.Client.TrySend("x"u8));

        link.ServerSession.Dispose();
        Assert.Equal(CLinkStatus.PeerClosed, link.Session.Heartbeat());
    }

    [Fact]
    public void DisposedObjectsThrowWhenUsed()
    {
        // Disposed explicitly so the test can use the members afterwards. The runtime is disposed
        // too, so opening through it throws.
        var link = new Link(NewAddress());
        link.Dispose();
        Assert.Throws<ObjectDisposedException>(() => link.Client.TrySend("x"u8));
        Assert.Throws<ObjectDisposedException>(() => link.Listener.AcceptTry(out _, out _));
        Assert.Throws<ObjectDisposedException>(() => link.Session.Heartbeat());
        Assert.Throws<ObjectDisposedException>(() => link.Runtime.OpenListener(new CLinkListenerOptions { Address = NewAddress() }));
    }

    [Fact]
    public void OpeningWithoutAListenerFailsOrTimesOut()
    {
        var address = NewAddress();
        using var runtime = CLinkRuntime.Create();
        // Without a listener, the immediate open throws, while the wait forms time out and leave
        // their out values null.
        var refused = Assert.Throws<InvalidOperationException>(() => runtime.OpenSession(new CLinkSessionOptions { Address = address }));
        Assert.Contains("clink_session_open", refused.Message);
        Assert.Equal(
            CLinkStatus.Timeout,
            runtime.TryOpenSessionWait(new CLinkSessionOptions { Address = address }, Short, out var session, out _));
        Assert.Null(session);
        Assert.Equal(
            CLinkStatus.Timeout,
            runtime.TryOpenConnectionWait(new CLinkSessionOptions { Address = address }, Short, new CLinkConnectionOptions(), out var connection, out _));
        Assert.Null(connection);

        using var listener = runtime.OpenListener(new CLinkListenerOptions { Address = address });
        Assert.Equal(CLinkStatus.Timeout, listener.AcceptSessionWait(Short, out _, out _));
        Assert.Equal(CLinkStatus.Timeout, listener.AcceptWait(Short, out _, out _));
        // Timeout.InfiniteTimeSpan is -1 ms and is accepted. Any other negative value, such as -2
        // s, is rejected, and ParamName names the argument.
        Assert.Equal("timeout", Assert.Throws<ArgumentOutOfRangeException>(
            () => listener.AcceptWait(TimeSpan.FromSeconds(-2), out _, out _)).ParamName);
        Assert.Equal("setupTimeout", Assert.Throws<ArgumentOutOfRangeException>(
            () => runtime.OpenConnectionWait(new CLinkSessionOptions { Address = address }, TimeSpan.FromSeconds(-2))).ParamName);
    }

    /// <summary>
    /// The caller's name plus a fresh GUID gives every listener its own address. A second listener
    /// on a held address is refused with Busy.
    /// </summary>
    private static string NewAddress([CallerMemberName] string test = "") => $"test://{test}/{Guid.NewGuid():N}";

    private static void AssertEndsWhenDisposed(Func<CLinkStatus> wait, IDisposable owner)
    {
        using var started = new ManualResetEventSlim();
        // LongRunning runs the infinite wait on its own thread instead of holding a pool thread.
        var waiting = Task.Factory.StartNew(() => { started.Set(); return wait(); }, TaskCreationOptions.LongRunning);
        started.Wait(Wait);
        // The started event only shows the task has begun, not that the native wait has been
        // entered. The pause lets the wait block first, so Dispose cancels a wait in progress.
        // Without it, Dispose could come first and the call would throw ObjectDisposedException
        // instead of returning a status.
        Thread.Sleep(100);
        owner.Dispose();
        // The bounded wait makes a wait that is never cancelled fail the test instead of hanging
        // the run.
        Assert.True(waiting.Wait(Wait), "the wait did not end");
        Assert.NotEqual(CLinkStatus.Ok, waiting.Result);
    }

    /// <summary>
    /// One runtime, listener and session with a single connection, where both ends of the session
    /// and the connection have been accepted.
    /// </summary>
    private sealed class Link : IDisposable
    {
        public Link(string address)
        {
            Runtime = CLinkRuntime.Create();
            Listener = Runtime.OpenListener(new CLinkListenerOptions { Address = address });
            Session = Runtime.OpenSession(new CLinkSessionOptions { Address = address });
            Assert.Equal(CLinkStatus.Ok, Listener.AcceptSessionWait(Wait, out var serverSession, out _));
            ServerSession = serverSession!;
            Client = Session.OpenConnection();
            Assert.Equal(CLinkStatus.Ok, Listener.AcceptWait(Wait, out var server, out _));
            Server = server!;
        }

        public CLinkRuntime Runtime { get; }
        public CLinkListener Listener { get; }
        public CLinkSession Session { get; }
        public CLinkSession ServerSession { get; }
        public CLinkConnection Client { get; }
        public CLinkConnection Server { get; }

        /// <summary>
        /// Disposes endpoints before the objects that opened them, and the runtime last. Some tests
        /// dispose members earlier, so each member's Dispose is called a second time here.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
            ServerSession.Dispose();
            Session.Dispose();
            Listener.Dispose();
            Runtime.Dispose();
        }
    }

    private sealed class Writer(byte[] bytes) : ICLinkScopedMessageWriter
    {
        public CLinkStatus Write(Span<byte> payload)
        {
            bytes.CopyTo(payload);
            return CLinkStatus.Ok;
        }
    }

    private sealed class Reader : ICLinkScopedMessageReader
    {
        public byte[]? Received { get; private set; }

        public CLinkStatus Read(ReadOnlySpan<byte> payload)
        {
            Received = payload.ToArray();
            return CLinkStatus.Ok;
        }
    }

    private sealed class Failing : ICLinkScopedMessageWriter, ICLinkScopedMessageReader
    {
        /// <summary>
        /// A single instance, so tests can check with Assert.Same that it is the inner exception.
        /// </summary>
        public Exception Thrown { get; } = new FormatException("callback failed");

        public CLinkStatus Write(Span<byte> payload) => throw Thrown;

        public CLinkStatus Read(ReadOnlySpan<byte> payload) => throw Thrown;
    }
}

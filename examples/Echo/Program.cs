/*
 * Both ends share one memory descriptor block address, and the listener's accept calls pair the
 * server side with the client's session and connection. Both sides exchange a handshake sized to
 * the channel's maximum packet size. Then each word goes from the client to the server as a Call,
 * comes back unchanged as a Response, and is printed. Every send, receive and accept status passes
 * through Check, and Send and Receive share one buffer and timeout.
 */
using System.Text;
using LorraLia.CLink;

// Echoes each word given on the command line over a CLink connection as a CLinkRPC Call and Response,
// with both ends in this process.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Echo -- <word> [<word>...]");
    return 1;
}

const uint EchoOperationId = 1;
var timeout = TimeSpan.FromSeconds(5);

using var block = CLinkMemoryDescriptorBlock.Allocate();
using var runtime = CLinkRuntime.Create();
using var listener = runtime.OpenListener(new CLinkListenerOptions { Address = block.Address });
using var clientSession = runtime.OpenSession(new CLinkSessionOptions { Address = block.Address });
Check(listener.AcceptSessionWait(timeout, out var acceptedSession, out _));
using var serverSession = acceptedSession!;
using var client = clientSession.OpenConnection();
Check(listener.AcceptWait(timeout, out var acceptedConnection, out _));
using var server = acceptedConnection!;

// The checked cast throws OverflowException if the packet size exceeds int.MaxValue, instead of
// producing a negative buffer length.
var maxFrameBytes = checked((int)client.ChannelInfo.MaxPacketSize);
var buffer = new byte[maxFrameBytes];
// The payload limit is the frame size minus the RPC header, so a full frame still fits in one
// packet.
var handshake = CLinkRpcProtocol.CreateHandshake(
    maxFrameBytes,
    maxFrameBytes - CLinkRpcProtocol.HeaderSize,
    CLinkRpcProtocol.ExampleRpcProfileId,
    CLinkRpcProtocol.ProfileVersion);
// Both handshakes are sent before either is received, so each receive finds a message already
// waiting.
Send(client, handshake);
Send(server, handshake);
CLinkRpcProtocol.ValidateHandshake(Receive(server), CLinkRpcProtocol.ExampleRpcProfileId, CLinkRpcProtocol.ProfileVersion);
CLinkRpcProtocol.ValidateHandshake(Receive(client), CLinkRpcProtocol.ExampleRpcProfileId, CLinkRpcProtocol.ProfileVersion);

ulong correlationId = 0;
foreach (var word in args)
{
    // The pre-increment starts correlation ids at 1, so two words get ids 1 and 2.
    Send(client, CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.Call, ++correlationId, EchoOperationId, Encoding.UTF8.GetBytes(word)));

    var call = CLinkRpcProtocol.DecodeFrame(Receive(server), out var payload);
    // The response reuses the call's correlation and operation ids, which lets the client match it
    // to its call.
    Send(server, CLinkRpcProtocol.CreateFrame(CLinkRpcFrameKind.Response, call.CorrelationId, call.OperationId, payload));

    var response = CLinkRpcProtocol.DecodeFrame(Receive(client), out var echoed);
    Console.WriteLine($"{response.Kind} #{response.CorrelationId}: {Encoding.UTF8.GetString(echoed)}");
}

return 0;

void Send(CLinkConnection connection, byte[] message) => Check(connection.SendWait(message, timeout));

byte[] Receive(CLinkConnection connection)
{
    Check(connection.ReceiveWait(buffer, out var length, timeout));
    // The range copies only the received bytes, so the next Receive can overwrite the shared
    // buffer without changing the returned array.
    return buffer[..(int)length];
}

// Any status other than Ok becomes an exception, which ends the program.
static void Check(CLinkStatus status)
{
    if (status != CLinkStatus.Ok)
    {
        throw new InvalidOperationException($"CLink call failed with status '{status}'.");
    }
}

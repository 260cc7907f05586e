/*
 * Immutable value records for RPC frame headers, payload starts, stream credit grants and updates,
 * and handshake settings. As record structs, they compare by the values of their fields.
 */
namespace LorraLia.CLink;

public readonly record struct CLinkRpcFrameHeader(
    CLinkRpcFrameKind Kind,
    ulong CorrelationId,
    uint OperationId,
    int PayloadLength);

public readonly record struct CLinkRpcPayloadStart(
    CLinkRpcFrameKind TargetKind,
    int TotalPayloadBytes,
    ulong StreamSequence);

public readonly record struct CLinkRpcStreamCredit(
    uint ItemCredits,
    ulong ByteCredits);

public readonly record struct CLinkRpcStreamCreditUpdate(
    uint ItemCredits,
    ulong ByteCredits,
    uint TotalItemCredits,
    ulong TotalByteCredits);

/// <summary>
/// Equality compares ProfileData by array reference, so two handshakes holding equal bytes in
/// separate arrays are unequal.
/// </summary>
public readonly record struct CLinkRpcHandshake(
    uint MaxPhysicalFrameBytes,
    uint MaxPayloadBytes,
    ulong ProfileId,
    uint ProfileVersion,
    byte[] ProfileData,
    byte Version,
    CLinkRpcFeature Features);

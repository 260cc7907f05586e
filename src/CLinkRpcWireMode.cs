/*
 * Wire protocol choice: version 6, or version 5 limited to unary calls.
 */
namespace LorraLia.CLink;

public enum CLinkRpcWireMode
{
    Version6,
    Version5UnaryOnly,
}

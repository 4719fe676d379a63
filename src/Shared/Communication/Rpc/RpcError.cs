/*
 * Holds the code and message of an error answer, carried by RpcException.
 */
namespace Shared.Communication.Rpc;

public class RpcError(int code, string message)
{
    public int Code { get; } = code;
    public string Message { get; } = message;
}

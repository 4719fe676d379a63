namespace Shared.Communication.Rpc;

/// <summary>
/// An error answer to a JSON-RPC request.
/// </summary>
public class RpcException(RpcError rpcError) : Exception(rpcError.Message)
{
    public RpcError RpcError { get; } = rpcError;
}

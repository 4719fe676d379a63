using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using System;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Clears the Data field of JSON-RPC error details so exception data is not sent to the peer, and
/// answers a RemoteInvocationException with its own error code.
/// </summary>
public class NoStackTraceJsonRpc : JsonRpc
{
    public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler, target) { }

    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        var baseDetail = base.CreateErrorDetails(request, exception);
        if (exception is RemoteInvocationException remoteInvocationException)
        {
            baseDetail.Code = (JsonRpcErrorCode)remoteInvocationException.ErrorCode;
        }
        baseDetail.Data = null;
        return baseDetail;
    }
}

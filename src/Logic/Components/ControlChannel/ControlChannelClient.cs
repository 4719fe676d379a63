/*
 * Sends login, token-update and unreachable-sites requests to the gateway over a JsonRpc
 * connection. Each request hands back a request handler at once, before the gateway answers, and
 * reports its outcome through that handler later. Every request stamps the API version on its
 * contract and runs under a time-out token. When the call ends, a continuation turns its result,
 * fault or cancellation into an AsyncRequestResult for the handler's callback. Gateway error codes
 * become typed exceptions that carry the claims or entitlement token id remembered from the latest
 * login or token update. Connection starts as connected and turns disconnected when the RPC layer
 * reports a disconnect or the client is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

//
// Control Channel Client
//
// Client side implementation for the RPC based Control Channel
//
// Requests:
//    login
//    update-tokens
//    unreachable-sites
//
// Remedy Action Notifications:
//    display-message
//    otp-authentication
//    password-authentication
//    reason
//
// Client Notifications:
//    token-renewal-notification
//    token-revocation
//    session-removed
//
public class ControlChannelClient : IControlChannelClient
{
    /// <summary>
    /// Values are cast straight from the numeric RPC error code, so each must equal the code the
    /// gateway sends for that case.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession = 0,
        ServerError = 1,
        InvalidMessage = 2,
        ClaimsTokenInvalid = 3,
        EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6,
        EntitlementTokenRevoked = 7,
        ClaimsTokenRevoked = 8,
        UntrustedClaimsTokenInvalid = 9
    }

    private readonly JsonRpc _rpc;
    private readonly int _apiVersion;
    private readonly string _debugName;
    /// <summary>
    /// These token ids are kept only so the mapped token exceptions can name the token the gateway
    /// rejected; BeginLogin and BeginUpdateTokens set them.
    /// </summary>
    private string _claimsTokenId;
    private string _entitlementTokenId;

    public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
    {
        Connection = Interfaces.Connection.Connected;

        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = rpc;
        // Subscribing here lets a disconnect seen by the RPC layer flip Connection without any
        // polling.
        _rpc.Disconnected += HandleDisconnect;
    }

    public Connection Connection { get; private set; }

    public void Dispose()
    {
        // Unsubscribing before disposing the RPC keeps HandleDisconnect from running through the
        // event; the direct call below then marks the client disconnected with no reason logged.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();
        HandleDisconnect(null, null);
    }

    //
    // login
    //
    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken)
    {
        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Begin login request with '{claimsToken.Info.TokenId}'."));

        // The ids are stored before the request goes out, so a rejection of this login maps to
        // exceptions naming these tokens.
        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

        var handler = new ControlChannelRequestHandler(_debugName);
        var data = new AuthTokenContract
        {
            ClaimsToken = claimsToken.Token,
            UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken.Raw
        };

        // The task is not awaited. The continuation runs on the default scheduler whether the task
        // succeeds, faults or is canceled, and hands the handler a single result.
        var task = RequestWithTaskAsync<bool, AuthTokenContract>("login", data);
        task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "Login"),
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return handler;
    }

    //
    // update-tokens
    //
    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken,
        DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin update-tokens request."));

        // A null token leaves the previous id in place, so an update carrying only an entitlement
        // token still reports claims errors against the last known claims id.
        if (claimsToken is not null) _claimsTokenId = claimsToken.Info.TokenId;
        if (entitlementToken is not null) _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

        var handler = new ControlChannelRequestHandler(_debugName);
        // Missing tokens are sent as null fields, and the device claims reach TokenParser only
        // when present.
        var data = new AuthTokenContract
        {
            ClaimsToken = claimsToken?.Token,
            UntrustedClaimsToken = deviceClaimsToken is null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken?.Raw
        };

        var task = RequestWithTaskAsync<bool, AuthTokenContract>("update-tokens", data);
        task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "UpdateTokens"),
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return handler;
    }

    //
    // unreachable-sites
    //
    public IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames)
    {
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Begin send unreachable sites request."));

        // Unlike the token requests, this one leaves the remembered token ids untouched.
        var data = new UnreachableSitesContract
        {
            Sites = siteNames
        };
        var handler = new ControlChannelRequestHandler(_debugName);
        var task = RequestWithTaskAsync<bool, UnreachableSitesContract>("unreachable-sites", data);
        task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "UnreachableSites"),
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

        return handler;
    }

    /// <summary>
    /// The fault is unwrapped from the AggregateException so the gateway error code can be read; a
    /// fault of a type ConvertFromErrorCode does not map is reported as an IOException, as is
    /// cancellation, such as the timeout.
    /// </summary>
    private void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>, string> callback,
        string requesterName)
    {
        if (task.IsFaulted)
        {
            // InnerException is null only for an AggregateException without one, so the aggregate
            // itself is mapped. Example: a RemoteInvocationException with ErrorCode 5 becomes a
            // NewClaimsTokenRequiredException holding the current claims token id.
            var e = task.Exception.InnerException ?? task.Exception;
            callback.Invoke(new AsyncRequestResult<T>(default, ConvertFromErrorCode(e) ?? new IOException(e.Message)), requesterName);
        }
        else if (task.IsCanceled)
        {
            callback.Invoke(new AsyncRequestResult<T>(default, new IOException()), requesterName);
        }
        else
        {
            // Reading Result does not block here, since the task has already completed
            // successfully.
            callback.Invoke(new AsyncRequestResult<T>(task.Result, null), requesterName);
        }
    }

    //
    // Helper functions
    //
    private Task<T> RequestWithTaskAsync<T, TD>(string method, TD data) where TD : IGatewayContract
    {
        // The version is written into the caller's contract object before it is sent.
        data.Version = _apiVersion;
        // The try only sees exceptions thrown while the call is being started. Later failures
        // surface as faults of the returned task and are mapped by ContinueTaskResult.
        try
        {
            // The token source is disposed only once the request has ended, so its time-out still
            // ends a request the gateway does not answer, even one it never reads.
            var tcs = CommunicationHelper.GetTimeoutTokenSource();
            // The invoke and the WithCancellation wrapper share one token, so at the time-out the
            // returned task ends as canceled, which ContinueTaskResult reports as an IOException.
            var task = _rpc.InvokeWithParameterObjectAsync<T>(method, data, tcs.Token).WithCancellation(tcs.Token);
            // This continuation has no options, so the token source is disposed however the
            // request ends.
            task.ContinueWith(_ => tcs.Dispose(), TaskScheduler.Default);
            return task;
        }
        catch (RpcException e)
        {
            throw ConvertFromErrorCode(e);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            throw new IOException(e.Message);
        }
    }

    //
    // Control Channel Error Codes from the Gateway side
    //
    private Exception ConvertFromErrorCode(Exception e)
    {
        // Only these two exception kinds carry a gateway error code. Anything unmapped returns
        // null, which lets each caller choose its own fallback.
        if (e is RpcException channelException)
        {
            // Codes outside the enum still cast. For example, code 42 reaches the default branch
            // and yields an OperationFailedException saying something is not right.
            return ConvertFromErrorCode((ControlChannelErrorCodes)channelException.RpcError.Code, channelException);
        }

        if (e is RemoteInvocationException jsonRpcException)
        {
            return ConvertFromErrorCode((ControlChannelErrorCodes)jsonRpcException.ErrorCode, jsonRpcException);
        }

        // Common exceptions from json-rpc that is compatible with our RPC semantics
        if (e is ConnectionLostException)
        {
            return new IOException();
        }

        return null;
    }

    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        switch (code)
        {
            // Strictly for mapping the error codes from the controller
            case ControlChannelErrorCodes.NoSession:
                // No inner exception or token id is attached for a missing session.
                return new SessionNotFoundException();

            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);

            case ControlChannelErrorCodes.ClaimsTokenExpired:
            // An expired or revoked claims token asks for a new one, while an invalid one gets its
            // own exception type.
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);

            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            // All three entitlement failures lead to the same request for a new entitlement token,
            // carrying the remembered entitlement id.
            case ControlChannelErrorCodes.EntitlementTokenExpired:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);

            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);

            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(
                    LogExtensions.CreateCallerLog(_debugName, $"Internal Server Error on gateway. {e.Message}."), e);

            default:
                return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Something is not right. {e.Message}."), e);
        }
    }

    /// <summary>
    /// Dispose calls this with null sender and args, which skips the reason logging and only
    /// updates Connection.
    /// </summary>
    private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
    {
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Control channel is disconnected."));

        if (args != null)
        {
            string message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            // Stream errors are logged at debug level, and other disconnect reasons are logged as
            // warnings.
            if (args.Reason is DisconnectedReason.StreamError)
            {
                Log.Debug(message);
            }
            else
            {
                Log.Warn(message);
            }
        }

        Connection = Interfaces.Connection.Disconnected;
    }
}

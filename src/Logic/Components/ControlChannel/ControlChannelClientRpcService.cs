/*
 * Receives the gateway's calls to the client over JSON-RPC and hands each one to an
 * IControlChannelRemedyEvents receiver as a typed value. Most methods take the raw JSON node and
 * deserialize it with System.Text.Json into a contract. A null result fails the call with an
 * invalid-request RPC error. Remedy-action calls become display-message, OTP, password or reason
 * objects, either singly or as a group. Token, session and app notifications are wrapped in their
 * own types and passed on. The send-logs call turns receiver failures into RPC errors returned to
 * the gateway.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClientRpcService
{
    private readonly IControlChannelRemedyEvents _receiver;

    public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
    {
        _receiver = receiver;
    }

    /// <summary>
    /// Each action in the list is forwarded on its own, stamped with the contract's GroupId and
    /// DisplayName, so the receiver can tell which actions arrived together.
    /// </summary>
    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public void RemedyActionsOneOf(JsonNode node)
    {
        var contract = ConvertToContract<OneOfContract>(node);
        Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
        foreach (var action in contract.Actions)
        {
            // An action whose type matches no case is skipped without logging or error.
            switch (action.Type)
            {
                case "display-message":
                    _receiver.HandleDisplayMessage(
                        new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                    break;
                case "otp-authentication":
                    // The OTP provider id goes through the Guid constructor, so an id that
                    // constructor cannot parse throws before the receiver is called.
                    _receiver.HandleOtp(new RemedyOtp(action.Message,
                        new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName),
                        action.ActionIdentifier, contract.GroupId));
                    break;
                case "password-authentication":
                    _receiver.HandleEnterPassword(new RemedyEnterPassword(action.Message,
                        new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
                        action.ActionIdentifier, contract.GroupId));
                    break;
                case "reason":
                    // A reason action has no provider, so it uses Guid.Empty as the provider id.
                    _receiver.HandleReason(new RemedyReason(action.Message,
                        new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName),
                        action.ActionIdentifier, contract.GroupId));
                    break;
            }
        }
    }

    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public void DisplayMessage(JsonNode node)
    {
        var contract = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{contract.Message}'");
        // Calls that arrive on their own pass a null group id, which separates them from actions
        // that came from remedy-actions-one-of.
        _receiver.HandleDisplayMessage(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public void OtpAuthentication(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{contract.ProviderId}'");
        // Here the remedy name comes from ParseRemedyName, while the grouped path uses only the
        // group's DisplayName.
        _receiver.HandleOtp(new RemedyOtp(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public void PasswordAuthentication(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{contract.Message}'");
        _receiver.HandleEnterPassword(new RemedyEnterPassword(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public void Reason(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{contract.Message}'");
        _receiver.HandleReason(new RemedyReason(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{contract.Id}'");
        _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{contract.Id}'");
        _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{contract.Reason}'");
        _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Unlike the other methods, this one binds its argument directly to a dictionary instead of a
    /// single object node, so it skips ConvertToContract and its null check.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The guard keeps the cost of serializing the payload off the path when debug logging is
        // disabled.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{Utility.Json.Serializer.ToJson(apps)}'");
        }

        _receiver.HandleAppUpdate(new AppsContract { Apps = apps });
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Send Logs notification '{Utility.Json.Serializer.ToJson(node)}'");
        }

        var contract = ConvertToContract<SendLogsContract>(node);

        // A receiver that throws NotImplementedException is reported to the gateway as unsupported
        // with code -33000. Any other failure is logged and reported with code -32000 and its
        // message.
        try
        {
            _receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, (object?)null);
        }
        catch (Exception e)
        {
            Log.Error("Failed to collect logs. " + e);
            throw new RemoteInvocationException("Failed to collect logs. " + e.Message, -32000, (object?)null);
        }
    }

    private static string ParseRemedyName(RemedyContract contract)
    {
        // An empty or null Name falls back to DisplayName. For example, Name "" and DisplayName
        // "X" yield "X".
        return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
    }

    private static T ConvertToContract<T>(JsonNode node)
    {
        // A JSON null payload comes back as null and reaches the check below. A payload of the
        // wrong shape makes the deserializer throw instead.
        var contract = JsonSerializer.Deserialize<T>(node);
        if (contract != null) return contract;
        Log.Warn("Failed to convert control channel contract.");
        throw new RemoteInvocationException("Invalid request", -32600, (object?)null);
    }
}

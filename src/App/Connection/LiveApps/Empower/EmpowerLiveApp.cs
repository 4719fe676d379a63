/*
 * Runs one UI connection as JSON-RPC over newline-delimited JSON on a stream from the
 * communication. Incoming calls are served by EmpowerRpcService, and outgoing contracts go through
 * EmpowerContractSender via the outgoing logic. The constructor wires everything, but reading
 * begins only at Start, so OnDisconnect subscribers must attach before Start. Any JSON-RPC
 * disconnect is raised as OnDisconnect.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using System;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerLiveApp : IDisposable
{
    private readonly JsonRpc _jsonRpc;
    public event Action OnDisconnect;

    public bool IsMainConnection { get; }
    private object JsonRpcService { get; }

    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

    public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isMainConnection, bool isWeb)
    {
        // The same id goes to both the RPC service and the outgoing logic, tying both to this
        // connection.
        Guid empowerRpcId = Guid.NewGuid();
        IsMainConnection = isMainConnection;

        _incomingContractLogic = new(statusProvider);
        JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isMainConnection, isWeb, empowerRpcId);

        System.IO.Stream messageStream = communication.AsStream("EmpowerRpc");
        // One stream serves as both the reader and the writer.
        var handlerWrapper = new NewLineDelimitedMessageHandlerWrapper(messageStream, messageStream, new SystemTextJsonFormatter());

        _jsonRpc = new NoStackTraceJsonRpc(handlerWrapper, JsonRpcService)
        {
            ExceptionOptions = ExceptionSettings.UntrustedData,
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
        };
        _jsonRpc.Disconnected += JsonRpcOnDisconnected;

        var contractSender = new EmpowerContractSender(_jsonRpc);
        _outgoingContractLogic = new(statusProvider, contractSender, empowerRpcId);
    }

    private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
    {
        // Stream errors and local disposal are expected endings, so only other reasons are logged
        // as warnings; every reason still raises OnDisconnect.
        if(args is { Reason: not DisconnectedReason.StreamError and not DisconnectedReason.LocallyDisposed })
            Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");

        OnDisconnect?.Invoke();
    }

    public void Start() => _jsonRpc.StartListening();
    public void Dispose()
    {
        // Both contract logics are disposed before the JsonRpc they use.
        _incomingContractLogic.Dispose();
        _outgoingContractLogic.Dispose();

        _jsonRpc.Dispose();
    }
}

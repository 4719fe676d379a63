/*
 * Subscribes seven handlers to StatusProvider events in the constructor and removes the same seven
 * in Dispose, forwarding each event to an EmpowerContractSender. Four state-change events all lead
 * to SendModel, which builds the model on the logic thread and then sends it. Stored-settings
 * blobs and links are wrapped in their contracts and sent directly from the raising thread.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// Sends the UI of one connection the state whenever it changes, the stored settings, and the
/// links to open; a sign-in link for another connection is not sent here.
/// </summary>
public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _contractSender;
    private readonly Guid _empowerRpcId;
    private readonly LogicDispatcher _dispatcher;

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender contractSender, Guid empowerRpcId)
    {
        _statusProvider = statusProvider;
        _contractSender = contractSender;
        _empowerRpcId = empowerRpcId;
        _dispatcher = LogicDispatcher.For(statusProvider);
        // The handlers are method groups, so Dispose can detach them with -=; lambdas here could
        // not be removed that way.
        _statusProvider.OnSendCurrentState += SendModel;
        _statusProvider.OnPendingConsumerActionsUpdated += SendModel;
        _statusProvider.OnSuspendOrResume += SendModel;
        _statusProvider.OnCleanUpState += SendModel;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendSamlLink += SendSamlLink;
    }

    private void SendModel()
    {
        // Only the model building goes through the dispatcher. Invoke returns object, hence the
        // cast, and the send happens after Invoke returns.
        var model = (SetModelContract)_dispatcher.Invoke(() => SetModelContract.From(_statusProvider))!;
        _contractSender.SendSetModel(model);
    }

    private void SendStoredSettings(string secureStorageBlob) =>
        _contractSender.SendStoredSettings(new StoredSettingsContract { StoredSettingsBlob = secureStorageBlob });

    private void SendWeblink(string url) => _contractSender.SendWeblink(new WeblinkContract { Url = url });

    private void SendSamlLink(string url, Guid? liveAppInstance)
    {
        // A null instance counts as this connection. For example, with _empowerRpcId G, a link for
        // G or for null is sent, and one for any other Guid is dropped.
        if (liveAppInstance == null || liveAppInstance == _empowerRpcId)
        {
            _contractSender.SendSamlLink(new WeblinkContract { Url = url });
        }
    }

    public void Dispose()
    {
        // Each handler removed here was added in the constructor; until Dispose runs, the
        // provider's events keep this object reachable and it goes on sending.
        _statusProvider.OnSendCurrentState -= SendModel;
        _statusProvider.OnPendingConsumerActionsUpdated -= SendModel;
        _statusProvider.OnSuspendOrResume -= SendModel;
        _statusProvider.OnCleanUpState -= SendModel;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
    }
}

using System.Collections.Concurrent;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what the Controller and the Gateways ask of the user into prompts in the action center,
/// and carries out the user's answers. What arrives from other threads waits for Process on the
/// logic thread.
/// </summary>
public class UserActionLifeCycleLogic(
    ActionCenter actionCenter,
    IRemedyActionHandler remedyActionHandler,
    IDeviceClaimsHandler deviceClaimsHandler,
    ProviderHandlerFactory providerHandlerFactory) : IRemedyConsumer, IDisposable
{
    private readonly ConcurrentQueue<System.Action> _work = new();
    private readonly List<Ui.UserAction> _actions = [];

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool autoLogin) => providerHandlerFactory.CreateProviderHandler(identityProvider);

    public void Consume(IConsumable consumable) => _work.Enqueue(() => Show(consumable));

    /// <summary>
    /// Takes all the consumables of the list, which is left empty.
    /// </summary>
    public void Consume(List<IConsumable> consumables)
    {
        consumables.ForEach(Consume);
        consumables.Clear();
    }

    public void Process()
    {
        while (_work.TryDequeue(out var work))
        {
            work();
        }
    }

    public void RemoveRequests(Type actionType)
    {
        foreach (var action in _actions.Where(actionType.IsInstanceOfType).ToList())
        {
            Remove(action);
        }
    }

    public void TokenRenewalResult(object? result)
    {
        RemoveRequests(typeof(RenewUserAction));
    }

    public void HandleDisplayMessage(RemedyDisplayMessage message) => _work.Enqueue(() =>
        Request(new DisplayMessageAction(message.ActionIdentifier, message.Message, message.GroupId), Remove));

    public void HandleReason(RemedyReason reason) => _work.Enqueue(() =>
        Request(new ReasonAction(reason.ActionIdentifier, reason.Properties.ClaimSuffix, reason.Message, reason.Properties.DisplayName, reason.GroupId),
            action =>
            {
                Remove(action);
                deviceClaimsHandler.AddReasonClaim(action.ClaimsSuffix, action.Reason);
            }));

    public void HandleOtp(RemedyOtp otp) => throw new NotImplementedException();

    public void HandleEnterPassword(RemedyEnterPassword enterPassword) => throw new NotImplementedException();

    public void HandleTokenRenewal(TokenRenewal tokenRenewal) => throw new NotImplementedException();

    public void HandleTokenRevocation(TokenRevocation tokenRevocation) => throw new NotImplementedException();

    public void HandleSessionRemoved(SessionRemoved sessionRemoved) => throw new NotImplementedException();

    public void UploadLogs(string id, string hostname, string zipPath) => remedyActionHandler.UploadLogs(id, hostname, zipPath);

    private void Show(IConsumable consumable)
    {
        switch (consumable)
        {
            case MotdConsumable motd:
                Request(new MessageOfTheDayAction(motd.Message), Remove);
                break;
            case PasswordWarningConsumable warning:
                Request(new PasswordExpirationAction(warning.Message, warning.Expires), Remove);
                break;
            case ProfileConfigurationUpdateConsumable update:
                Request(new ProfileConfigurationUpdateAction(), action =>
                {
                    Remove(action);
                    update.ApplyProfileConfiguration();
                });
                break;
            case UnsupportedShortcutConsumable shortcut:
                Request(new DisplayMessageAction("unsupported-shortcut", $"'{shortcut.Source}' can't be opened on this system.", null), Remove);
                break;
            case UpdateClientConsumable:
            case TokenRenewalConsumable:
            case RenewalMfaConsumable:
                throw new NotImplementedException($"{consumable.GetType().Name} is not handled yet.");
            default:
                Log.Warn($"Unknown consumable {consumable.GetType().Name}.");
                break;
        }
    }

    /// <summary>
    /// Shows the action; onAnswer runs when the user answers it.
    /// </summary>
    private void Request<TAction>(TAction action, Action<TAction> onAnswer) where TAction : Ui.UserAction
    {
        action.OnUserInput += () => onAnswer(action);
        _actions.Add(action);
        actionCenter.RequestNewInput(action);
    }

    private void Remove(Ui.UserAction action)
    {
        _actions.Remove(action);
        actionCenter.RemoveRequest(action);
    }

    public void Dispose()
    {
        foreach (var action in _actions.ToList())
        {
            Remove(action);
        }
    }
}

using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The pending actions of a session, with the events that tell the UI about them.
/// </summary>
public interface IActionCenter : IActionCenterConsumer, IActionCenterSession, IAppLauncher
{
    AppShortcutStore AppShortcutStore { get; }
    event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    event SamlLinkDelegate OnSendSamlLink;
    event SendCurrentStateDelegate OnSendCurrentState;
    event WeblinkActivatedDelegate OnSendWeblink;
    void CleanUp();
    void RequestNewInput(IAction action);
    void RemoveRequest(IAction action, bool silent = false);
}

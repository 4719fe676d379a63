/*
 * Keeps the list of pending actions that the user interface shows, and passes app, weblink, SAML
 * and state events on to subscribers. Callers add actions through RequestNewInput and take them
 * off through RemoveRequest, DeactivateAction or AppCancelled. Adding an action, a non-silent
 * removal and CleanUp each raise OnPendingConsumerActionsUpdated. OnSendCurrentState is raised
 * when a known user action is cancelled or deactivated, and when the store is replaced. Actions
 * that share a group id are removed together, and an incoming grouped user action whose Id is
 * already listed only merges its group ids into the existing one.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui;

public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
{
    /// <summary>
    /// Pending actions in the order they were added; only AddAction appends, so the list holds at
    /// most one NewClientUpdateAction.
    /// </summary>
    private readonly List<IAction> _actions;
    private readonly IShortcutHandler _shortcutHandler;
    private AppShortcutStore _appShortcutStore;

    public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event AppTriggeredDelegate OnAppTriggered;
    public event AppCancelledDelegate OnAppCancelled;
    public event WeblinkActivatedDelegate OnSendWeblink;

    public event SamlLinkDelegate OnSendSamlLink;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event AutoLoginCancelledDelegate OnAutoLoginCancelled;

    public AppShortcutStore AppShortcutStore
    {
        get => _appShortcutStore;
        // Replacing the store through this setter pushes the current state, but clearing it in
        // CleanUp does not.
        set
        {
            _appShortcutStore = value;
            SendCurrentState();
        }
    }

    public ActionCenter(IShortcutHandler shortcutHandler)
    {
        _actions = new List<IAction>();
        _appShortcutStore = new AppShortcutStore();
        _shortcutHandler = shortcutHandler;
        // Weblinks activated by the shortcut handler are raised again as OnSendWeblink.
        _shortcutHandler.WeblinkActivated += SendWeblink;
    }

    public void CleanUp()
    {
        // Iterates over a snapshot and casts each entry, so non-OTP actions become null and are
        // skipped; each OTP task is stopped before the list is emptied.
        foreach (OtpAction otpAction in _actions.ToList().Select(a => a as OtpAction))
        {
            otpAction?.StopTask();
        }

        _actions.Clear();
        _appShortcutStore.Clear();
        NotifyOnPendingConsumerActionsUpdated();
    }

    public void Launch(string uri, string source)
    {
        Shared.Debug.Log.Info($"Launching App with URL '{uri}'");
        // The handler's return value becomes the self-signed flag of OnAppShortcutLaunched.
        bool selfSigned = _shortcutHandler.HandleUrl(uri);
        OnAppShortcutLaunched?.Invoke(uri, source, selfSigned);
    }

    public void AppTriggered(string id)
    {
        OnAppTriggered?.Invoke(id);
    }

    public void AppCancelled(string id)
    {
        // Subscribers hear of the cancellation even when no user action has this id; deactivation
        // and the state push happen only for a known one.
        OnAppCancelled?.Invoke(id);

        IUserAction userAction = GetUserActionFromId(id);

        if (userAction != null)
        {
            userAction.Deactivate();

            if (userAction.Dismissable)
            {
                // Only dismissable actions leave the list, and the removal is not silent, so
                // listeners get a pending-actions update.
                RemoveRequest(userAction, false);
            }

            SendCurrentState();
        }
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }

    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public void ActivateAction(string id)
    {
        IUserAction action = GetUserActionFromId(id);

        if (action == null)
        {
            Shared.Debug.Log.Debug($"Nothing to activate '{id}'.");
            return;
        }

        action.Activate();
    }

    public void DeactivateAction(string id)
    {
        IUserAction action = GetUserActionFromId(id);

        if (action == null)
        {
            Shared.Debug.Log.Debug($"Nothing to deactivate '{id}'.");
            return;
        }

        action.Deactivate();

        // An unsupported action is removed together with its group once it is deactivated.
        if (action.NotSupported)
        {
            RemoveRequest(action);
        }

        SendCurrentState();
    }

    public IUserAction GetUserActionFromId(string id)
    {
        // Returns the first user action whose Id matches, or null; actions that are not user
        // actions never match.
        return _actions.Where(action => action is IUserAction).Cast<IUserAction>().FirstOrDefault(ua => ua.Id == id);
    }

    public List<IAction> GetPendingConsumerActions()
    {
        Shared.Debug.Log.Trace("Retrieve pending consumer actions");
        // Returns a copy, so callers can iterate while the internal list changes.
        return new List<IAction>(_actions);
    }

    public void RequestNewInput(IAction action)
    {
        // An action that is already present is not added again, but it is still put back into
        // waiting for input.
        if (!ActionAlreadyExist(action))
        {
            AddAction(action);
        }

        Shared.Debug.Log.Debug($"Request new input for '{action.PrintClassName()}'");
        action.WaitForUserInput();

        NotifyActionUpdated(action);
    }

    public void RemoveRequest(IAction action, bool silent = false)
    {
        if (Shared.Debug.Log.IsDebugEnabled)
        {
            string silentText = silent ? "silently" : "";
            Shared.Debug.Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silentText}");
        }

        // Unknown actions are ignored: they get no Finish call and no notification.
        if (!ActionAlreadyExist(action))
        {
            Shared.Debug.Log.Debug("Action could not be found");
            return;
        }

        try
        {
            List<IAction> actionToBeRemoved = new List<IAction>();

            // Collects every action that shares any group id with this one; for example, an action
            // in groups A and B removes all actions in A or B. An action may be collected twice,
            // and the second Remove just returns false.
            foreach (string groupId in action.GroupIds)
            {
                actionToBeRemoved.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
            }

            foreach (IAction a in actionToBeRemoved)
            {
                _actions.Remove(a);
            }

            // Covers an action with no group ids, which the loop above never collects.
            _actions.Remove(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            Shared.Debug.Log.Warn("Action already removed.");
            return;
        }

        //Make sure the action receives the message that it is finished so it can clean up
        action.Finish();

        // Finish goes only to the action passed in, not to the group members removed with it; a
        // silent removal skips the listener update.
        if (!silent)
        {
            NotifyActionUpdated(action);
        }
    }

    private void AddAction(IAction action)
    {
        if (action is IUserAction incomingAction)
        {
            // The Id is already listed, so the missing group ids are appended to the existing
            // action and the incoming object is dropped.
            if (incomingAction.GroupIds.Count > 0)
            {
                IUserAction existingAction = GetUserActionFromId(incomingAction.Id);
                if (existingAction != null)
                {
                    incomingAction.GroupIds.ForEach(e =>
                    {
                        if (!existingAction.GroupIds.Contains(e))
                        {
                            existingAction.GroupIds.Add(e);
                        }
                    });
                    return;
                }
            }
        }

        // A new client update replaces any earlier one.
        if (action is NewClientUpdateAction)
        {
            List<IAction> former = _actions.FindAll(a => a is NewClientUpdateAction);
            foreach (IAction formerAction in former)
            {
                _actions.Remove(formerAction);
            }
        }

        _actions.Add(action);
    }

    private bool ActionAlreadyExist(IAction action)
    {
        // Ungrouped actions are found with Contains; a grouped action also needs GroupIds.Equals
        // to hold between its list and the found action's list, otherwise it counts as absent.
        if (action.GroupIds.Count == 0)
        {
            return _actions.Contains(action);
        }

        IAction foundAction = _actions.Find(a => a.Equals(action));

        if (foundAction == null)
        {
            return false;
        }

        return action.GroupIds.Equals(foundAction.GroupIds);
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CancelAutoLogin()
    {
        // Clears the auto-login and processing flags on every authentication login action before
        // notifying listeners.
        foreach (AuthenticationLoginAction authLoginAction in
                 _actions.ToList().Select(a => a as AuthenticationLoginAction))
        {
            if (authLoginAction != null)
            {
                authLoginAction.AutoLoginOngoing = false;
                authLoginAction.Processing = false;
            }
        }

        OnAutoLoginCancelled?.Invoke();
    }

    private void NotifyActionUpdated(IAction action)
    {
        if (action != null)
        {
            NotifyOnPendingConsumerActionsUpdated();
        }
    }

    private void NotifyOnPendingConsumerActionsUpdated()
    {
        Shared.Debug.Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        OnPendingConsumerActionsUpdated?.Invoke();
    }
}

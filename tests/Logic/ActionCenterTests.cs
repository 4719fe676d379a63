/*
 * Checks how ActionCenter keeps pending actions: an action whose id is already pending adds its
 * groups to the pending one, removing an action drops the others in its group and marks it
 * executed, and a newer client update replaces an older one.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Xunit;

namespace Shared.Client.Tests.Logic;

public class ActionCenterTests
{
    /// <summary>
    /// Handles no URL and never raises WeblinkActivated.
    /// </summary>
    private class NoShortcuts : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;
        public bool HandleUrl(string uri) => false;
    }

    /// <summary>
    /// xUnit builds a new instance of the test class per test, so each test starts with an empty
    /// ActionCenter.
    /// </summary>
    private readonly ActionCenter _actionCenter = new(new NoShortcuts());

    [Fact]
    public void AnActionWithAPendingIdJoinsItsGroupsInsteadOfBeingAddedTwice()
    {
        var first = new DisplayMessageAction("message", "first", "group-a");
        var second = new DisplayMessageAction("message", "second", "group-b");

        // Both actions share the id message, so the second one is not added on its own.
        _actionCenter.RequestNewInput(first);
        _actionCenter.RequestNewInput(second);

        Assert.Same(first, Assert.Single(_actionCenter.GetPendingConsumerActions()));
        // The pending action picks up the second action's group.
        Assert.Equal(["group-a", "group-b"], first.GroupIds);
        Assert.Same(first, _actionCenter.GetUserActionFromId("message"));
    }

    [Fact]
    public void RemovingAnActionRemovesTheOthersOfItsGroupAndFinishesIt()
    {
        var otp = new DisplayMessageAction("otp", "code", "one-of");
        var reason = new ReasonAction("reason", "suffix", "why", null, "one-of");
        var other = new DisplayMessageAction("other", "unrelated", null);
        var updates = 0;
        _actionCenter.OnPendingConsumerActionsUpdated += () => updates++;
        _actionCenter.RequestNewInput(otp);
        _actionCenter.RequestNewInput(reason);
        _actionCenter.RequestNewInput(other);

        // reason shares the group one-of with otp, so removing it also removes otp, while other
        // has no group and stays.
        _actionCenter.RemoveRequest(reason);

        Assert.Same(other, Assert.Single(_actionCenter.GetPendingConsumerActions()));
        Assert.Equal(ActionState.Executed, reason.State);
        // Four update events are expected across the three requests and the removal.
        Assert.Equal(4, updates);
    }

    [Fact]
    public void OnlyTheNewestClientUpdateStaysPending()
    {
        var older = new NewClientUpdateAction();
        var newer = new NewClientUpdateAction();

        _actionCenter.RequestNewInput(older);
        _actionCenter.RequestNewInput(newer);

        // The newer update has replaced the older one.
        Assert.Same(newer, Assert.Single(_actionCenter.GetPendingConsumerActions()));
    }
}

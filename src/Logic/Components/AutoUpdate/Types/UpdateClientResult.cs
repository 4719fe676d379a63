/*
 * Carries the outcome of a client update to its consumers, and UpdateClientConsumable wraps that
 * outcome as an IConsumable. A result built with a start delegate is always Complete and carries
 * the delegate. A result built from a state has a null delegate and a null link.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientConsumable : IConsumable
    {
        public UpdateClientResult UpdateResult { get; }
        public UpdateClientConsumable(UpdateClientResult updateResult) => UpdateResult = updateResult;
    }

    public class UpdateClientResult
    {
        public UpdateClientState State { get; }
        public StartUpdatingDelegate StartUpdateAction { get; }
        public string UpdateLink { get; }
        public bool IsUpgradableGnomeSoftware { get; }

        public UpdateClientResult(StartUpdatingDelegate startUpdating, string updateLink, bool isUpgradableGnomeSoftware = false)
        {
            State = UpdateClientState.Complete;
            StartUpdateAction = startUpdating;
            UpdateLink = updateLink;
            IsUpgradableGnomeSoftware = isUpgradableGnomeSoftware;
        }

        public UpdateClientResult(UpdateClientState state)
        {
            State = state;
        }
    }
}

/*
 * Removes the profile whose id the UI names.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // An unknown id raises the UnknownActionCode error before anything is removed.
        var profile = statusProvider.AppSettings.Setup.Profiles.Find(profile => profile.Id == Contract.Profile)
                      ?? throw new RemoteInvocationException($"No profile '{Contract.Profile}'.", UnknownActionCode, (object?)null);
        // The returned task is not awaited, so true may reach the UI while the removal still runs.
        statusProvider.SetupLogic.RemoveProfileAsync(profile);
        return true;
    }
}

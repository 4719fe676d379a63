/*
 * Adds a profile from the contract's URL, records whether auto-login was asked for, switches to
 * that profile and returns its id as the answer to the call.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Resources;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        try
        {
            var profile = statusProvider.SetupLogic.AddProfile(Contract.Url);
            profile.AutoLoginRequested = Contract.AutoLogin;
            statusProvider.SwitchProfile(profile.Id);
            return profile.Id;
        }
        catch (FormatException e)
        {
            // A FormatException from AddProfile becomes a RemoteInvocationException with
            // InvalidInputCode and no error data. Its message is the invalid-link text followed by
            // the parser's message.
            throw new RemoteInvocationException($"{DisplayMessages.InvalidProfileLink} {e.Message}", InvalidInputCode, (object?)null);
        }
    }
}

/*
 * Applies the contract's locale through the status provider, then calls SendCurrentState and
 * answers true. The order puts the new locale in place before any state goes out.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogic<SetLocaleContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale);
        statusProvider.SendCurrentState();
        return true;
    }
}

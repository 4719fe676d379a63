/*
 * Forwards the client's locale, OS, browser version, device id, browser and host to the status
 * provider. A null Browser yields a null version instead of an exception, and the call answers
 * true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : ContractLogic<SetSystemInformationContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, Contract.Browser?.Version, Contract.DeviceId, Contract.Browser, Contract.Host);
        return true;
    }
}

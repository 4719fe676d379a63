/*
 * Sets the UI's PIN as Fido2Pin on the pending onboarding OTP form and submits it; a missing form
 * raises the UnknownActionCode error.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = GetLoginAction<OnBoardingOtpAction>(statusProvider);
        action.Fido2Pin = Contract.Pin;
        action.SubmitWithLinks();
        return true;
    }
}

/*
 * Submits the pending onboarding OTP form without changes, with the same steps as the FIDO2 call;
 * with no form pending, the UI gets the UnknownActionCode error.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaPushContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        GetLoginAction<OnBoardingOtpAction>(statusProvider).SubmitWithLinks();
        return true;
    }
}

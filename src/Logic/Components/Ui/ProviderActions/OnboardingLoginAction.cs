using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Onboarding needs a browser, so service mode always throws for every onboarding login.
/// </summary>
public abstract class OnboardingLoginAction : LoginAction
{
    // Remote gui not supported, two-factor without a browser goes against Onboarding and Reauthorization purpose

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
    }
}

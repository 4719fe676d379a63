/*
 * Base for login actions. Submission records whether to go to login, Authenticating mirrors the
 * inherited processing flag, and service responses route to ServiceResponse, which throws unless a
 * subclass overrides it.
 */
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }

    /// <summary>
    /// GoToLogin is stored before submitting so it is already set while the action is processing.
    /// </summary>
    public void SubmitWithLinks(bool goToLogin = false)
    {
        GoToLogin = goToLogin;
        SubmitWithProcessing();
    }

    /// <summary>
    /// Reading or writing Authenticating changes Processing, so the two can never differ.
    /// </summary>
    public bool Authenticating
    {
        get => Processing;
        set => Processing = value;
    }

    // Service

    public void PlapResponse(IConfiguratorManager configurationManager)
    {
        ServiceResponse(configurationManager);
    }

    // Methods to be overriden when supported

    public virtual void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}

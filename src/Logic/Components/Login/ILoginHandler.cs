using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// A step of the sign-in that shows a form and tells the next step when done.
/// </summary>
public interface ILoginHandler : IDisposable
{
    bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin);
    Task<LoginHandlerResult> StartAsync();
    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage? logoutErrorMessage = null);
    Task<LoginHandlerResult> ProcessAsync();
    void CleanUp();
}

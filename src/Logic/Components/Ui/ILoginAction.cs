using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The sign-in form a login step shows.
/// </summary>
public interface ILoginAction : IAction
{
    ErrorMessage ErrorMessage { get; set; }
    ErrorMessage? LogoutErrorMessage { set; }
    bool Authenticating { set; }
    bool GoToLogin { get; }
    event CancelDelegate OnCancel;
    event UserInputDelegate OnUserInput;
}

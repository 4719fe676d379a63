/*
 * Holds an optional password warning contract, null when none is set.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types;

public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}

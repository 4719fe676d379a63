/*
 * A password warning: its message, and when it expires, as text.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PasswordWarningContract
{
    public string Message { get; set; }
    public string Expires { get; set; }
}

/*
 * Why authentication failed: a failure type and a message.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class AuthenticationErrorContract
{
    public string FailureType { get; set; }
    public string Message { get; set; }
}

/*
 * Request to start an OTP: the provider id and the user's password.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    public string ProviderId { get; set; }
    public string UserPassword { get; set; }
}

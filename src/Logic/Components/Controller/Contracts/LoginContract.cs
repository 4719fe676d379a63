/*
 * Login request to the Controller. It names the provider and carries the password, SAML response,
 * ID token or certificate, plus the device's id, name and platform. The on-boarding cookie and OTP
 * are optional.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class LoginContract
{
    public string ProviderName { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string SamlResponse { get; set; }
    public string IdToken { get; set; }
    public string Certificate { get; set; }
    public string DeviceId { get; set; }
    public string MachineName { get; set; }
    public string Platform { get; set; }
    public string? OnBoardingCookie { get; set; }
    public OnBoardingOtp Otp { get; set; }
}

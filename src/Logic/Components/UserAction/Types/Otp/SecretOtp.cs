namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A new OTP secret for the user's authenticator app, as text, barcode and otpauth link.
/// </summary>
public class SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType) : IOtpSeed
{
    public string Secret { get; } = secret;
    public string Barcode { get; } = barcode;
    public string OtpAuthUrl { get; } = otpAuthUrl;
    public string InputType { get; } = inputType;
}

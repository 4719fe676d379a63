namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// An OTP answer for the Controller; State is set for a RADIUS challenge.
/// </summary>
public class OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state = null, int timeout = 0,
    bool push = false, bool fido2 = false, bool sendPassword = false)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Otp { get; set; } = otp;
    public string State { get; } = state;
    public int Timeout { get; } = timeout;
    public bool Push { get; } = push;
    public bool FIDO2 { get; } = fido2;
    public bool SendPassword { get; } = sendPassword;

    public override string ToString() => $"{RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}, State: {State}";
}

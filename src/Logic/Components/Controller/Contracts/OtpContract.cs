/*
 * An OTP for a provider and claim suffix.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpContract
{
    public Guid ProviderId { get; set; }
    public string ClaimSuffix { get; set; }
    public string Otp { get; set; }
}

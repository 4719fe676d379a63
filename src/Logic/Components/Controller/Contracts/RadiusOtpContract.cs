/*
 * An OTP contract with an added State string.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class RadiusOtpContract : OtpContract
{
    public string State { get; set; }
}

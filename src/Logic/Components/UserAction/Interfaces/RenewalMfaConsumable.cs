using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The Controller asks for an OTP before it renews the claims token.
/// </summary>
public class RenewalMfaConsumable(string otpMessage, Action<PostAuthenticationResponse> onNewClaimsToken,
    System.Action onAuthenticationExpired, System.Action onFailure) : IConsumable
{
    public string OtpMessage { get; } = otpMessage;
    public Action<PostAuthenticationResponse> OnNewClaimsToken { get; } = onNewClaimsToken;
    public System.Action OnAuthenticationExpired { get; } = onAuthenticationExpired;
    public System.Action OnFailure { get; } = onFailure;
}

/*
 * The work the user action logic hands on, mostly to the Controller: it sets up OTP seeds, checks
 * OTP codes and passwords, runs the onboarding OTP for a renewal, and uploads logs.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes what the user gives for a Gateway's requests to the Controller.
/// </summary>
public interface IRemedyActionHandler
{
    /// <summary>
    /// False when no seed came back; the caller then shows a Controller connection error on the
    /// prompt.
    /// </summary>
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

    void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

    /// <summary>
    /// False with errorMessage when refused; the caller puts errorMessage on the prompt and asks
    /// again.
    /// </summary>
    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

    PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

    void UploadLogs(string id, string hostname, string zipPath);
}

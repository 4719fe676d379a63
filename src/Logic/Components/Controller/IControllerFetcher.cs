/*
 * Declares the synchronous calls a client makes to the Controller. They cover connecting and
 * resetting the connection, getting, refreshing and authorizing claims tokens, on-boarding and OTP
 * seeds, script downloads, provider lookups by id or name, CA and VPN certificates, sign-out and
 * log upload. The interface is disposable, so whoever holds a fetcher disposes it.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The calls of the Controller's REST API.
/// </summary>
public interface IControllerFetcher : IDisposable
{
    void Connect();
    void ResetConnection();
    /// <summary>
    /// Both the claims token and the on-boarding cookie may be null here.
    /// </summary>
    AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie);
    /// <summary>
    /// Unlike GetClaimsToken, this takes the OTP, a RADIUS state and an extra timeout, and any of
    /// the first two may be null.
    /// </summary>
    AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string? otp, string? onBoardingRadiusState, int extraTimeout);
    /// <summary>
    /// The device claims token may be null, the user's claims token may not.
    /// </summary>
    AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken);
    ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
    ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken? claimsToken, EnterPasswordInfo? info);
    ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);
    /// <summary>
    /// Unlike the on-boarding seed, this one needs a claims token, a provider id and a password.
    /// </summary>
    IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
    List<DeviceScriptFileContract>? DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
    ProviderNameObject? GetProviderById(Guid id);
    ProviderNameObject? GetProviderByName(string name);
    string? GetCaCertificate();
    /// <summary>
    /// Takes a claims token, while GetCaCertificate needs none.
    /// </summary>
    string? GetNextCaCertificate(ClaimsToken claimsToken);
    string? SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
    void Logout(ClaimsToken claimsToken);
    void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname);
}

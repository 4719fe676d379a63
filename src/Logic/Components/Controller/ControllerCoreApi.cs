using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// A class for handling the communication between this client and a Controller.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// The API version to use when communicating with the Controller
    /// </summary>
    private int ApiVersionInUse => 4;

    /// <summary>
    /// Creates a fetcher for a given API version; used both for the long-lived fetcher and for
    /// throwaway ones.
    /// </summary>
    private readonly ControllerFetcherFactory _factory;
    /// <summary>
    /// Null until Initialize or ReinitializeFetcher connects, and again after CleanUp; every call
    /// except ResetConnection and Logout checks this first.
    /// </summary>
    private IControllerFetcher? _implementation;
    /// <summary>
    /// Kept current by the provider's update event, but only fetchers created after an update pick
    /// up the new value; an existing fetcher keeps the old one.
    /// </summary>
    private string? _overrideSrcIp;
    private readonly int _connectionTimeout;

    public bool IsInitialized => _implementation != null;

    /// <summary>
    /// The controller URL being used
    /// </summary>
    public ControllerUrl ControllerUrl { get; private set; } = null!;

    /// <summary>
    /// Create the <see cref="ControllerCoreApi"/>.
    /// </summary>
    /// <param name="overrideSrcIpProvider">The provider for the Source IP to use for outgoing request</param>
    /// <param name="connectionTimeout">The connecting timeout</param>
    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        // Seeded here and refreshed by the handler below, so CreateFetcherImpl always reads the
        // latest override.
        _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
        overrideSrcIpProvider.OnOverrideSrcUpdated += () => _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
        _connectionTimeout = connectionTimeout;
        _factory = new ControllerFetcherFactory();
    }

    /// <summary>
    /// Initialize the <see cref="ControllerCoreApi"/>.
    /// </summary>
    /// <param name="controllerUrl">URL to the Controller.</param>
    /// <param name="caCertificate">CA Certificate</param>
    public void Initialize(ControllerUrl controllerUrl,
        string? caCertificate)
    {
        // Stored before the fetcher is built, so ControllerUrl reflects the last requested
        // controller even if connecting throws.
        ControllerUrl = controllerUrl;
        ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
    }

    /// <summary>
    /// Forces the internal connection to be reinitialized.
    /// </summary>
    /// <param name="controllerUrl">Target Controller URL.</param>
    /// <param name="apiVersion">API version to be used.</param>
    /// <param name="caCert">CA Certificate (optional).</param>
    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string? caCert)
    {
        // The old fetcher is disposed before the new one is created and connected; the new one is
        // kept only once it has connected, so a failed Connect leaves IsInitialized false.
        ControllerUrl = controllerUrl;
        _implementation?.Dispose();
        _implementation = null;
        var implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
        implementation.Connect();
        _implementation = implementation;
    }

    /// <summary>
    /// Disposes the fetcher and returns the API to the uninitialized state; calling it twice is
    /// harmless.
    /// </summary>
    public void CleanUp()
    {
        if (_implementation != null)
        {
            _implementation.Dispose();
            _implementation = null;
        }
    }

    /// <summary>
    /// Guard used by each public call that needs a live fetcher.
    /// </summary>
    private void CheckInitialized()
    {
        if (_implementation == null)
        {
            throw new InvalidOperationException("Controller API is not initialized");
        }
    }

    /// <summary>
    /// Passes the override source IP and timeout as they are at this moment.
    /// </summary>
    private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string? caCert)
    {
        return _factory.CreateControllerFetcher(apiVersion, controllerUrl, _overrideSrcIp, caCert, _connectionTimeout);
    }

    /// <summary>
    /// Get the next CA certificate from the Controller.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    public string? GetNextCaCertificate(ClaimsToken claimsToken)
    {
        CheckInitialized();
        return _implementation!.GetNextCaCertificate(claimsToken);
    }

    /// <summary>
    /// Calls the Controller with the API version in use
    /// and tries to retrieve the CA certificate.
    /// </summary>
    public string? GetCaCertificate(ControllerUrl controllerUrl)
    {
        // First tries the current API version; if the controller rejects it as incompatible,
        // retries once with the highest version the controller reports. A second incompatibility
        // on the retry propagates to the caller.
        try
        {
            return GetCaCertificate(controllerUrl, ApiVersionInUse);
        }
        catch (ControllerApiVersionIncompatibleException e)
        {
            return GetCaCertificate(controllerUrl, e.MaxVersion);
        }
    }

    /// <summary>
    /// Uses a short-lived fetcher with no CA certificate, so it works before Initialize and leaves
    /// the main fetcher untouched; the using disposes it on every path.
    /// </summary>
    private string? GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
    {
        // do not call the Initialize() method so the internal currentImplementation is not corrupted
        using var fetcher = CreateFetcherImpl(controllerUrl, apiVersion, null);
        fetcher.Connect();
        return fetcher.GetCaCertificate();
    }

    /// <summary>
    /// Gets the Identity Provider by the name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>Null of there are no such Identity Provider</returns>
    public ProviderNameObject? GetIdentityProviderByName(string name)
    {
        CheckInitialized();
        return _implementation!.GetProviderByName(name);
    }
    
    /// <summary>
    /// Gets the Identity Provider by the id.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <returns>Null of there are no such Identity Provider</returns>
    public ProviderNameObject? GetIdentityProviderById(Guid id)
    {
        CheckInitialized();
        return _implementation!.GetProviderById(id);
    }

    /// <summary>
    /// Generates a new VPN certificate based on the token and public key.
    /// </summary>
    /// <param name="token">The current claims token.</param>
    /// <param name="rsaPublicKey">The VPN public key.</param>
    public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
    {
        CheckInitialized();
        return _implementation!.SignVpnCertificate(token, rsaPublicKey);
    }

    /// <summary>
    /// Downloads registed scripts (and submitted script files) from the Controller.
    /// </summary>
    /// <param name="claimsToken">The claims token</param>
    /// <param name="scriptsToDownload">Registed script to download</param>
    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
        IEnumerable<string> scriptsToDownload)
    {
        CheckInitialized();
        return _implementation!.DownloadScripts(claimsToken, scriptsToDownload);
    }

    /// <summary>
    /// Authenticates towards the Controller and acquire a ClaimToken.
    /// </summary>
    /// <param name="provider">The Identity Provider to use for Authentication</param>
    /// <param name="deviceInfo">Device Info information (i.e. <see cref="PreApprovalWebDeviceInfo"/> for pre-approval).</param>
    /// <param name="claimsToken">The current claims token.</param>
    /// <param name="onBoardingCookie">The on-boarding cookie</param>
    public AuthenticationData GetClaimsToken(IdentityProvider provider,
        DeviceInfo deviceInfo,
        ClaimsToken? claimsToken,
        string? onBoardingCookie)
    {
        CheckInitialized();
        return _implementation!.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
    }

    /// <summary>
    /// Refreshes ClaimsToken (i.e. updates the device governing the token).
    /// </summary>
    /// <param name="claimsToken">The current claims token</param>
    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        CheckInitialized();
        return _implementation!.RefreshClaimsToken(claimsToken);
    }

    public ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken? claimsToken,
        Logic.Components.UserAction.Types.EnterPasswordInfo? info)
    {
        CheckInitialized();
        return _implementation!.GetEnterPasswordClaimsToken(claimsToken, info);
    }

    public ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
        CheckInitialized();
        return _implementation!.GetOtpAuthenticationClaimsToken(claimsToken, info);
    }

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider,
        ClaimsToken? claimsToken,
        DeviceInfo deviceInfo,
        string? otp,
        string? radiusState,
        int timeout)
    {
        CheckInitialized();
        return _implementation!.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, radiusState, timeout);
    }

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
    {
        CheckInitialized();
        return _implementation!.InitializeOtpSeed(claimsToken, providerId, password);
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        CheckInitialized();
        return _implementation!.InitializeOnBoardingOtpSeed(provider, deviceInfo);
    }

    /// <summary>
    /// Fetch ClaimsToken, additional signed Claims can be specified.
    /// </summary>
    /// <param name="claimsToken">The current claims token</param>
    /// <param name="deviceClaimsToken">Additional signed Claims to be included in the request.</param>
    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken)
    {
        CheckInitialized();
        return _implementation!.Authorize(claimsToken, deviceClaimsToken);
    }

    public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname)
    {
        CheckInitialized();
        _implementation!.UploadLogs(claimsToken, filePath, id, hostname);
    }

    /// <summary>
    /// Tolerates an uninitialized API and then does nothing.
    /// </summary>
    public void ResetConnection()
    {
        _implementation?.ResetConnection();
    }

    /// <summary>
    /// No CheckInitialized here, so calling before Initialize or after CleanUp throws
    /// NullReferenceException rather than InvalidOperationException.
    /// </summary>
    public void Logout(ClaimsToken claimsToken)
    {
        _implementation!.Logout(claimsToken);
    }
}

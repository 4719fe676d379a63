/*
 * Holds the platform services given to the session logic factory, set once by the constructor and
 * read through getter-only properties.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The platform's parts every session works with.
/// </summary>
public class AppConfiguration(
    ISettingsManager settingsManager,
    ISecureStorage secureStorage,
    ISystemInformationProvider systemInformationProvider,
    IDeviceScriptHandler deviceScriptHandler,
    IOnDemandClaimProvider demandClaimProvider,
    IPlatformTools platformTools)
{
    public ISettingsManager SettingsManager { get; } = settingsManager;
    public ISecureStorage SecureStorage { get; } = secureStorage;
    public ISystemInformationProvider SystemInformationProvider { get; } = systemInformationProvider;
    /// <summary>
    /// ClientHost builds this handler over the scripts folder named by the settings.
    /// </summary>
    public IDeviceScriptHandler DeviceScriptHandler { get; } = deviceScriptHandler;
    public IOnDemandClaimProvider DemandClaimProvider { get; } = demandClaimProvider;
    public IPlatformTools PlatformTools { get; } = platformTools;
}

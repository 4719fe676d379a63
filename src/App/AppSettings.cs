using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.App;

/// <summary>
/// The user's settings as the UI changes them, read from the settings manager at start.
/// </summary>
public class AppSettings(ISettingsManager settingsManager, Setup setup, ClientType clientType)
{
    public ClientType ClientType { get; } = clientType;
    public Setup Setup { get; } = setup;
    public bool AutoStart { get; set; } = settingsManager.AutoStart;
    public bool AutoSaml { get; set; } = settingsManager.AutoSaml;
    public bool KeepCredentials { get; set; } = settingsManager.KeepCredentials;
    public bool PinCaching { get; set; } = settingsManager.PinCaching;
    public bool NoIntroMessage { get; set; } = settingsManager.NoIntroMessage;

    /// <summary>
    /// The host of the web UI that connected, if any.
    /// </summary>
    public string BrowserHost { get; set; }

    public bool HasUserApproval
    {
        get => settingsManager.HasUserApproval;
        set => settingsManager.HasUserApproval = value;
    }
}

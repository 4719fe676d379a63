using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Platform;

/// <summary>
/// Always runs; external sign-ins use the UI's browser, so there are no cookies here to clear.
/// </summary>
public class PlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;

    public bool Pause { get; set; }

    public void ClearCookies() => Log.Debug("No browser cookies are kept by this client.");
}

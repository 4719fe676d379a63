/*
 * HandleUrl reports whether it took the link: unparsable links give false, web links go to
 * WeblinkActivated subscribers, and other links start xdg-open.
 */
using System.Diagnostics;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Platform;

/// <summary>
/// Web links are handed to the UI to open; other links are opened with xdg-open.
/// </summary>
public class ShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        // True is returned even when nothing is subscribed to WeblinkActivated.
        if (parsed.Scheme is "http" or "https")
        {
            WeblinkActivated?.Invoke(uri);
            return true;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open", uri) { UseShellExecute = false });
            // True only means xdg-open started; whether it could open the link is not awaited, and
            // disposing the Process object does not end it.
            return process != null;
        }
        catch (Exception e)
        {
            Log.Warn($"Could not open '{uri}': {e.Message}");
            return false;
        }
    }
}

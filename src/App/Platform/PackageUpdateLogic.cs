using System.Diagnostics;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.App.Platform;

/// <summary>
/// A downloaded client package is installed by opening it with xdg-open, which hands it to the
/// system's package installer. A package on a Controller's host is downloaded with the trust in
/// its CA that the client stored.
/// </summary>
public class PackageUpdateLogic(ISettingsManager settingsManager, ISecureStorage secureStorage, string downloadPath)
    : VersionUpdateLogic(settingsManager, downloadPath, new FileDownloader(downloadPath, host => secureStorage.FetchCaCertificate(host, false)))
{
    private string? _package;

    protected override void OnDownloadComplete(string filePath) => _package = filePath;

    public override bool StartUpdating(out ErrorMessage errorMessage)
    {
        errorMessage = null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open", _package!) { UseShellExecute = false });
            SettingsManager.HasPendingVersionUpdate = false;
            return true;
        }
        catch (Exception e)
        {
            errorMessage = new ErrorMessage($"The update could not be started: {e.Message}");
            return false;
        }
    }
}

using System.IO.Compression;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client;

/// <summary>
/// Packs the logs into a zip in the system's temp folder: the log file, the system information,
/// and what the OnSaveLogs handlers write into the package folder; they return the app shortcuts.
/// </summary>
public class LogPackageHandler(ISystemInformationProvider systemInformationProvider)
{
    public event Func<string, AppShortcutStore> OnSaveLogs;

    /// <summary>
    /// A profile link without its query, which can hold keys.
    /// </summary>
    public static string TruncateProfileLink(string profileLink)
    {
        var query = profileLink?.IndexOf('?') ?? -1;
        return query < 0 ? profileLink : profileLink[..query] + "?...";
    }

    /// <summary>
    /// The path of the zip.
    /// </summary>
    public string SaveLogs()
    {
        var name = $"client-logs-{DateTime.Now:yyyyMMdd-HHmmss}";
        var folder = Path.Combine(Path.GetTempPath(), name);
        Directory.CreateDirectory(folder);
        try
        {
            if (Log.FilePath != null && File.Exists(Log.FilePath))
            {
                File.Copy(Log.FilePath, Path.Combine(folder, Path.GetFileName(Log.FilePath)));
            }

            File.WriteAllText(Path.Combine(folder, "system-information.json"),
                systemInformationProvider.GetLoggableSystemInfoContract().ToJson(Serializer.IndentedJson));
            foreach (var handler in OnSaveLogs?.GetInvocationList().Cast<Func<string, AppShortcutStore>>() ?? [])
            {
                File.WriteAllText(Path.Combine(folder, "shortcuts.json"), handler(folder).ToJson(Serializer.IndentedJson));
            }

            var zip = folder + ".zip";
            File.Delete(zip);
            ZipFile.CreateFromDirectory(folder, zip);
            Log.Info($"Logs saved to '{zip}'.");
            return zip;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}

/*
 * CheckScripts sorts the Controller's checksum list into scripts to fetch and scripts already up
 * to date. SaveScriptsAsync writes the fetched files, and RunDeviceScriptAsync runs one script
 * under a time limit. All three share the scripts folder given at construction and reach it
 * through Path.Combine.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Platform;

/// <summary>
/// Device scripts are kept in the scripts folder under their name; one whose SHA-256 differs from
/// the Controller's checksum is downloaded again. A script runs with /bin/sh and its trimmed
/// output is the claim's value.
/// </summary>
public class DeviceScriptHandler(string scriptsPath) : IDeviceScriptHandler
{
    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
    {
        scriptsAlreadyExist = [];
        var toDownload = new Dictionary<string, string>();
        foreach (var script in scriptChecksums)
        {
            // Only the file-name part of the Controller's name is used, so a name with directories
            // still lands directly in the scripts folder, while both dictionaries stay keyed by
            // the name as sent; a repeated name keeps its last entry.
            var path = Path.Combine(scriptsPath, Path.GetFileName(script.Name));
            // A missing file counts as out of date; the comparison ignores case because Checksum
            // always yields lower-case hex, so an upper-case checksum from the Controller still
            // matches.
            var current = File.Exists(path) && string.Equals(Checksum(File.ReadAllBytes(path)), script.Checksum, StringComparison.OrdinalIgnoreCase);
            (current ? scriptsAlreadyExist : toDownload)[script.Name] = path;
        }

        return toDownload;
    }

    public async Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
    {
        Directory.CreateDirectory(scriptsPath);
        // A download task that yields null counts as no files; a file with the same name is
        // overwritten.
        foreach (var file in await downloadTask ?? [])
        {
            await File.WriteAllTextAsync(Path.Combine(scriptsPath, Path.GetFileName(file.Name)), file.Content);
        }
    }

    public async Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken token)
    {
        // The awaited task gives the path of the script, which is quoted for sh; args are passed
        // through unquoted and split into separate arguments.
        var script = await scriptDownloadTask;
        using var process = Process.Start(new ProcessStartInfo("/bin/sh", $"\"{script}\" {args}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The timeout is in milliseconds; the linked source fires on that limit or on the caller's
        // token, and both end in the catch below.
        timeoutSource.CancelAfter(timeout);
        try
        {
            // Standard output is read to its end before waiting for exit, so a script with much
            // output cannot block on a full pipe.
            var output = await process.StandardOutput.ReadToEndAsync(timeoutSource.Token);
            await process.WaitForExitAsync(timeoutSource.Token);
            return output.Trim();
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree, including anything the script started, and
            // the cancellation then reaches the caller.
            process.Kill(true);
            throw;
        }
    }

    private static string Checksum(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));
}

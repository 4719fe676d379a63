/*
 * Each kind of secret is one dictionary in a single Secrets object. Every read and write locks on
 * the _filePath string. Each Write saves the whole object to disk and then raises OnChanged
 * outside the lock. SaveFromBlob replaces the whole object and raises OnReload instead of
 * OnChanged, so a blob taken from the UI is not handed back to it. Wipe deletes the file and
 * raises neither event.
 */
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Storage;

/// <summary>
/// The secrets, kept as a JSON file in the data folder that only the user may read. The UI keeps a
/// copy as a blob (the file's JSON in Base64): OnChanged hands it over after each change, and
/// SaveFromBlob takes it back.
/// </summary>
public class SecureStorage : ISecureStorage
{
    /// <summary>
    /// This whole object is the content of the JSON file and, Base64-encoded, of the blob.
    /// </summary>
    private class Secrets
    {
        public Dictionary<string, string> CaCertificates { get; set; } = [];
        public Dictionary<string, string> NextCaCertificates { get; set; } = [];
        public Dictionary<string, string> ClientCertificates { get; set; } = [];
        public Dictionary<string, Credentials> Credentials { get; set; } = [];
        public Dictionary<string, string> OidcRefreshTokens { get; set; } = [];
        public Dictionary<string, string> OnBoardingCookies { get; set; } = [];
    }

    private readonly string _filePath;
    private Secrets _secrets;

    public SecureStorage(string filePath)
    {
        _filePath = filePath;
        // A file that deserializes to null starts with empty dictionaries.
        _secrets = File.Exists(filePath) ? Serializer.ToObject<Secrets>(File.ReadAllText(filePath)) ?? new() : new();
    }

    public event System.Action OnReload;

    /// <summary>
    /// Raised with the blob after each change.
    /// </summary>
    public event Action<string> OnChanged;

    public string FetchCaCertificate(string hostname, bool throwIfNotStoredInSystem) => Read(s => s.CaCertificates, hostname);
    public void StoreCaCertificate(string hostname, string certificate) => Write(s => s.CaCertificates[hostname] = certificate);
    public string FetchNextCaCertificate(string hostname) => Read(s => s.NextCaCertificates, hostname);
    public void StoreNextCaCertificate(string hostname, string certificate) => Write(s => s.NextCaCertificates[hostname] = certificate);

    /// <summary>
    /// The next CA becomes the host's CA, and the on-boarding cookies move to the new prefix.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string oldOnBoardingPrefix, string newOnBoardingPrefix) => Write(s =>
    {
        // A host without a next CA keeps its current CA, but its cookies are still moved.
        if (s.NextCaCertificates.Remove(hostname, out var next))
        {
            s.CaCertificates[hostname] = next;
        }

        // ToList copies the keys because the dictionary changes inside the loop. Example: with old
        // prefix "a:" and new prefix "b:", key "a:x" becomes "b:x", overwriting any existing
        // "b:x".
        foreach (var key in s.OnBoardingCookies.Keys.Where(key => key.StartsWith(oldOnBoardingPrefix)).ToList())
        {
            s.OnBoardingCookies.Remove(key, out var cookie);
            s.OnBoardingCookies[newOnBoardingPrefix + key[oldOnBoardingPrefix.Length..]] = cookie!;
        }
    });

    public string FetchClientCertificate(string storageName) => Read(s => s.ClientCertificates, storageName);
    public void StoreClientCertificate(string storageName, string certificate) => Write(s => s.ClientCertificates[storageName] = certificate);
    public void RemoveClientCertificate(string storageName) => Write(s => s.ClientCertificates.Remove(storageName));
    /// <summary>
    /// A null profile returns null without a lookup, because a null dictionary key would throw; the
    /// Remove methods map null to the empty key for the same reason.
    /// </summary>
    public Credentials? FetchCredentials(string profile) => profile == null ? null : Read(s => s.Credentials, profile);
    public void StoreCredentials(string profile, Credentials credentials) => Write(s => s.Credentials[profile] = credentials);
    public void RemoveCredentials(string profile) => Write(s => s.Credentials.Remove(profile ?? ""));
    public string FetchOidcRefreshToken(string providerName) => Read(s => s.OidcRefreshTokens, providerName);
    public void StoreOidcRefreshToken(string providerName, string refreshToken) => Write(s => s.OidcRefreshTokens[providerName] = refreshToken);
    public void RemoveOidcRefreshToken(string providerName) => Write(s => s.OidcRefreshTokens.Remove(providerName ?? ""));
    public string FetchOnBoardingCookie(string key) => Read(s => s.OnBoardingCookies, key);
    public void StoreOnBoardingCookie(string key, string cookie) => Write(s => s.OnBoardingCookies[key] = cookie);

    public void SaveFromBlob(string blob)
    {
        try
        {
            var secrets = Serializer.ToObject<Secrets>(Encoding.UTF8.GetString(Convert.FromBase64String(blob)));
            // The blob is parsed before the lock is taken, so an unreadable blob leaves the
            // current secrets and the file untouched.
            lock (_filePath)
            {
                // A blob holding JSON null gives empty secrets.
                _secrets = secrets ?? new();
                Save();
            }

            OnReload?.Invoke();
        }
        catch (Exception e) when (e is FormatException)
        {
            // Only FormatException is caught, which Convert.FromBase64String throws on bad Base64;
            // OnReload is then not raised.
            Log.Warn($"The stored settings of the UI are not readable: {e.Message}");
        }
    }

    public void Wipe()
    {
        lock (_filePath)
        {
            _secrets = new Secrets();
            // File.Delete does nothing when the file is already gone.
            File.Delete(_filePath);
        }
    }

    private T? Read<T>(Func<Secrets, Dictionary<string, T>> dictionary, string key) where T : class
    {
        lock (_filePath)
        {
            return dictionary(_secrets).GetValueOrDefault(key);
        }
    }

    private void Write(System.Action<Secrets> change)
    {
        string json;
        lock (_filePath)
        {
            change(_secrets);
            // The JSON is captured inside the lock, so the blob matches the state this change
            // produced even if another write follows before the event.
            json = Save();
        }

        // Handlers run after the lock is released, so other threads are not held up while they
        // run.
        OnChanged?.Invoke(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
    }

    private string Save()
    {
        var json = Serializer.ToJson(_secrets);
        // The file is emptied before its mode is narrowed to owner read and write, so the secrets
        // are written only after the permission change; this also ensures the file exists for
        // SetUnixFileMode.
        File.WriteAllText(_filePath, "");
        File.SetUnixFileMode(_filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(_filePath, json);
        return json;
    }
}

using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secrets kept for the user: CA and client certificates, stored credentials, refresh tokens and
/// on-boarding cookies.
/// </summary>
public interface ISecureStorage
{
    event Action OnReload;

    string FetchCaCertificate(string hostname, bool throwIfNotStoredInSystem);
    void StoreCaCertificate(string hostname, string certificate);
    string FetchNextCaCertificate(string hostname);
    void StoreNextCaCertificate(string hostname, string certificate);
    void MigrateNextCaCertificate(string hostname, string oldOnBoardingPrefix, string newOnBoardingPrefix);

    string FetchClientCertificate(string storageName);
    void StoreClientCertificate(string storageName, string certificate);
    void RemoveClientCertificate(string storageName);

    Credentials? FetchCredentials(string profile);
    void StoreCredentials(string profile, Credentials credentials);
    void RemoveCredentials(string profile);

    string FetchOidcRefreshToken(string providerName);
    void StoreOidcRefreshToken(string providerName, string refreshToken);
    void RemoveOidcRefreshToken(string providerName);

    string FetchOnBoardingCookie(string key);
    void StoreOnBoardingCookie(string key, string cookie);

    /// <summary>
    /// Replaces everything with what the UI kept for this client.
    /// </summary>
    void SaveFromBlob(string blob);

    void Wipe();
}

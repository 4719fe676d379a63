using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The stored configuration of a client without a UI: configuration.json in the data folder names
/// the Controller by its profile link and the certificate to sign in with. Credentials written
/// into the file move into the secure storage when it is read.
/// </summary>
public class ConfiguratorManager(string path, ISecureStorage secureStorage, SetupLogic setupLogic, Setup setup) : IConfiguratorManager
{
    private const string CredentialsKey = "configuration";

    public Uri ControllerUrl { get; set; }
    public string PreferredAuthenticationCertificateName { get; set; }

    public void ReloadConfiguration()
    {
        var file = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : [];
        ControllerUrl = (string?)file["controllerUrl"] is { } url ? new Uri(url) : null;
        PreferredAuthenticationCertificateName = (string?)file["authenticationCertificateName"];
        if ((string?)file["username"] is { } username)
        {
            Log.Info("Moving the configured credentials into the secure storage.");
            StoreCredentials(new Credentials(username, (string?)file["password"]));
            file.Remove("username");
            file.Remove("password");
            File.WriteAllText(path, file.ToJsonString());
        }
    }

    public void RemoveControllerUrl()
    {
        ControllerUrl = null;
        Save();
    }

    public void RemoveProfilesControlledByAdminCollectives() =>
        setup.Profiles.Where(profile => profile.ConfiguredBy != null).ToList().ForEach(profile => setupLogic.RemoveProfileAsync(profile).Wait());

    public void RemoveCredentials() => secureStorage.RemoveCredentials(CredentialsKey);

    public void RemoveCaCert(string hostname) => secureStorage.StoreCaCertificate(hostname, null);

    public void RemoveAuthenticationCertificateName()
    {
        PreferredAuthenticationCertificateName = null;
        Save();
    }

    public void StoreCredentials(Credentials credentials) => secureStorage.StoreCredentials(CredentialsKey, credentials);

    /// <summary>
    /// Imports the certificate with its key into the user's store; its subject is the name to sign
    /// in with.
    /// </summary>
    public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath, authenticationCertificatePassword,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        store.Add(certificate);
        PreferredAuthenticationCertificateName = certificate.Subject;
        Save();
        return certificate.Subject;
    }

    public Credentials GetCredentials() => secureStorage.FetchCredentials(CredentialsKey);

    /// <summary>
    /// The certificate with a private key in the user's store whose subject is the configured name.
    /// </summary>
    public SecureCertificate GetAuthenticationCert()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadOnly);
        return store.Certificates.Where(certificate => certificate.HasPrivateKey && certificate.Subject == PreferredAuthenticationCertificateName)
            .Select(certificate => new SecureCertificate(certificate.Thumbprint, certificate.Subject)).FirstOrDefault();
    }

    private void Save() => File.WriteAllText(path, new JsonObject
    {
        ["controllerUrl"] = ControllerUrl?.OriginalString, ["authenticationCertificateName"] = PreferredAuthenticationCertificateName
    }.ToJsonString());
}

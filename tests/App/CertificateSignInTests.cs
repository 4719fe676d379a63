using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class CertificateSignInTests
{
    [Fact]
    public void TheUsersCertificateFromTheStoreIsListedAndSignsIn()
    {
        using var collective = new TestCollective(config => config["identityProviders"] = new[] { new { name = "certificate", type = "Certificate" } });
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(collective.Folder, "alice-certificate.pfx"), null,
            X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            using var client = new TestClient();
            using var ui = client.ConnectReady();
            ui.Result("setProvidedUrl", new { url = collective.Link });
            ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["type"] == "loginCertificate" &&
                                                                     action["details"]!["certificates"]!.AsArray().Any(c => (string?)c!["id"] == certificate.Thumbprint)));

            ui.Result("loginCertificate", new { thumbprint = certificate.Thumbprint });

            ui.WaitForModel(model => model.Username() == TestCollective.Username);
            collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));
        }
        finally
        {
            store.Remove(certificate);
        }
    }

    [Fact]
    public void ASmartCardAsksForItsPinRefusesAWrongOneAndSignsInWithTheRightOne()
    {
        using var collective = new TestCollective(config =>
        {
            config["identityProviders"] = new[] { new { name = "certificate", type = "Certificate" } };
            TestCollective.Alice(config)["certificatePin"] = "1234";
        });
        var reader = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".smartcard");
        Directory.CreateDirectory(reader);
        var card = new[] { "alice-card.cer", "alice-card.pfx" }.Select(file => Path.Combine(reader, "test-" + file)).ToArray();
        File.Copy(Path.Combine(collective.Folder, "alice-card.cer"), card[0], true);
        File.Copy(Path.Combine(collective.Folder, "alice-card.pfx"), card[1], true);
        try
        {
            using var client = new TestClient();
            using var ui = client.ConnectReady();
            ui.Result("setProvidedUrl", new { url = collective.Link });
            ui.WaitForModel(model => model.HasAction("loginCertificate"));

            ui.Result("loginCertificate", new { thumbprint = X509CertificateLoader.LoadCertificateFromFile(card[0]).Thumbprint });
            ui.WaitForModel(model => model.Actions().Any(action => (bool?)action!["details"]?["showPinUi"] == true));
            ui.Result("loginCertificatePin", new { pin = "0000" });
            ui.WaitForModel(model => model.Actions().Any(action => (string?)action!["type"] == "loginCertificate" && action["error"] != null));
            ui.Result("loginCertificatePin", new { pin = "1234" });

            ui.WaitForModel(model => model.Username() == TestCollective.Username);
        }
        finally
        {
            Array.ForEach(card, File.Delete);
        }
    }
}

using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Shared.Client.Tests.Support;

namespace Shared.Client.Tests.App;

public class CertificateSignInTests
{
    [Fact]
    public void TheUsersCertificateFromTheStoreIsListedAndSignsIn()
    {
        using var collective = new TestCollective(config => config["identityProviders"] = new[] { new { name = "certificate", type = "Certificate" } });
        // The PFX is loaded with no password. Exportable marks its private key as exportable
        // before it is placed in the store.
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(collective.Folder, "alice-certificate.pfx"), null,
            X509KeyStorageFlags.Exportable);
        // The certificate goes into the current user's personal store, which the client lists. The
        // finally block removes it again even when a wait fails, so it does not outlast the test.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            using var client = new TestClient();
            using var ui = client.ConnectReady();
            ui.Result("setProvidedUrl", new { url = collective.Link });
            // The loginCertificate action must list an entry whose id equals this certificate's
            // thumbprint. The thumbprint is also what loginCertificate sends back to choose it.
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
        using var collective = CardCollective();
        using var card = new InsertedCard(collective);
        using var client = new TestClient();
        using var ui = client.ConnectReady();
        ui.Result("setProvidedUrl", new { url = collective.Link });
        ui.WaitForModel(model => model.HasAction("loginCertificate"));

        ui.Result("loginCertificate", new { thumbprint = card.Thumbprint });
        // A true showPinUi in any action's details means the client is now waiting for the card's
        // PIN.
        ui.WaitForModel(model => model.Actions().Any(action => (bool?)action!["details"]?["showPinUi"] == true));
        ui.Result("loginCertificatePin", new { pin = "0000" });
        ui.WaitForModel(model => HasError(model, "loginCertificate"));
        ui.Result("loginCertificatePin", new { pin = "1234" });

        ui.WaitForModel(model => model.Username() == TestCollective.Username);
    }

    [Fact]
    public void ACardSessionsRenewalAsksForThePinAgainAndRenewsWithTheRightOne()
    {
        // configure runs after the card settings in CardCollective, so this adds
        // claimsTokenSeconds on top of them.
        using var collective = CardCollective(config => config["claimsTokenSeconds"] = 62);
        using var card = new InsertedCard(collective);
        using var client = new TestClient();
        using var ui = SignInWithCard(client, collective, card);
        var login = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("login of 'alice'"));

        // The renewal asks for the PIN again, and the answer is sent with the fixed id
        // renew-certificate-pin.
        ui.WaitForModel(model => model.HasAction("renewCertificatePin"));
        ui.Result("respondRenewCertificatePin", new { id = "renew-certificate-pin", pin = "0000" });
        ui.WaitForModel(model => HasError(model, "renewCertificatePin"));
        ui.Result("respondRenewCertificatePin", new { id = "renew-certificate-pin", pin = "1234" });

        var update = collective.WaitForGatewayEvent("gateway-1", e => e.StartsWith("token update of 'alice'"));
        // Compares the 36 characters after "claims token " in the login event and in the update
        // event. The renewal must have produced a different token.
        Assert.NotEqual(login.Split("claims token ")[1][..36], update.Split("claims token ")[1][..36]);
    }

    [Fact]
    public void AGatewaysPasswordRequestInACardSessionIsSignedWithTheKeyThePinOpens()
    {
        // Replaces the whole sites list with one site, Lab on gateway-1, that requires a password.
        using var collective = CardCollective(config => config["sites"] = new[] { TestCollective.Site("Lab", "10.200.0.2", "gateway-1", requires: "password") });
        using var card = new InsertedCard(collective);
        using var client = new TestClient();
        using var ui = SignInWithCard(client, collective, card);

        // The id is read from the first action of the matching model, so the PIN request has to
        // come first in the actions list.
        var id = (string)ui.WaitForModel(model => model.HasAction("enterPasswordCertificatePin")).Actions()[0]!["id"]!;
        ui.Result("respondEnterPasswordCertificate", new { id, pin = "0000" });
        ui.WaitForModel(model => HasError(model, "enterPasswordCertificatePin"));
        ui.Result("respondEnterPasswordCertificate", new { id, pin = "1234" });

        collective.WaitForGatewayEvent("gateway-1", e => e == "grants 'Lab wiki' to 'alice'");
    }

    /// <summary>
    /// True only when some action of the given type carries a non-null error.
    /// </summary>
    private static bool HasError(JsonObject model, string type) => model.Actions().Any(action => (string?)action!["type"] == type && action["error"] != null);

    /// <summary>
    /// The stand-in with the certificate provider; alice has a card with the PIN 1234.
    /// </summary>
    private static TestCollective CardCollective(Action<Dictionary<string, object>>? configure = null) => new(config =>
    {
        config["identityProviders"] = new[] { new { name = "certificate", type = "Certificate" } };
        // Alice returns alice's settings dictionary inside config, and certificatePin is added to
        // it. The caller's configure runs last, so it can change either entry.
        TestCollective.Alice(config)["certificatePin"] = "1234";
        configure?.Invoke(config);
    });

    /// <summary>
    /// Completes the whole right-PIN card sign-in and returns the still-open connection. The caller
    /// disposes it.
    /// </summary>
    private static UiConnection SignInWithCard(TestClient client, TestCollective collective, InsertedCard card)
    {
        var ui = client.ConnectReady();
        ui.Result("setProvidedUrl", new { url = collective.Link });
        ui.WaitForModel(model => model.HasAction("loginCertificate"));
        ui.Result("loginCertificate", new { thumbprint = card.Thumbprint });
        ui.WaitForModel(model => model.Actions().Any(action => (bool?)action!["details"]?["showPinUi"] == true));
        ui.Result("loginCertificatePin", new { pin = "1234" });
        ui.WaitForModel(model => model.Username() == TestCollective.Username);
        return ui;
    }

    /// <summary>
    /// Alice's card in the card reader stand-in while the test runs.
    /// </summary>
    private sealed class InsertedCard : IDisposable
    {
        /// <summary>
        /// Paths of the two copied card files, .cer first and .pfx second. Dispose deletes both.
        /// </summary>
        private readonly string[] _files;

        public InsertedCard(TestCollective collective)
        {
            var reader = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".smartcard");
            Directory.CreateDirectory(reader);
            // A fresh GUID prefix keeps this card's files apart from any other files in the reader
            // folder.
            var name = Path.Combine(reader, $"test-{Guid.NewGuid():N}-");
            _files = [name + "alice-card.cer", name + "alice-card.pfx"];
            File.Copy(Path.Combine(collective.Folder, "alice-card.cer"), _files[0]);
            File.Copy(Path.Combine(collective.Folder, "alice-card.pfx"), _files[1]);
            using var certificate = X509CertificateLoader.LoadCertificateFromFile(_files[0]);
            // The thumbprint comes from the .cer copy. Tests pass it to loginCertificate to choose
            // this card.
            Thumbprint = certificate.Thumbprint;
        }

        public string Thumbprint { get; }

        /// <summary>
        /// Deleting both files takes the card out of the reader.
        /// </summary>
        public void Dispose() => Array.ForEach(_files, File.Delete);
    }
}

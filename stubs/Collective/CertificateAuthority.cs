// Stand-in certificate authority: a CA and a localhost server certificate made at the first
// start and kept in the stand-in's folder, and client certificates signed for the public keys
// clients send.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Collective;

public class CertificateAuthority
{
    private readonly string _caPath;
    private readonly string _serverPath;

    public CertificateAuthority(string folder)
    {
        _caPath = Path.Combine(folder, "ca.pfx");
        _serverPath = Path.Combine(folder, "server.pfx");
        if (!File.Exists(_caPath))
        {
            using var created = NewCa("CN=Collective Stand-in CA");
            File.WriteAllBytes(_caPath, created.Export(X509ContentType.Pfx));
        }

        Ca = X509CertificateLoader.LoadPkcs12FromFile(_caPath, null);
        if (!File.Exists(_serverPath))
        {
            using var created = NewServer(Ca);
            File.WriteAllBytes(_serverPath, created.Export(X509ContentType.Pfx));
        }

        Server = X509CertificateLoader.LoadPkcs12FromFile(_serverPath, null);
    }

    public X509Certificate2 Ca { get; private set; }

    public X509Certificate2 Server { get; private set; }

    /// <summary>
    /// The CA the Controller moves to, once made.
    /// </summary>
    public X509Certificate2? NextCa { get; private set; }

    public void MakeNextCa() => NextCa = NewCa($"CN=Collective Stand-in CA {DateTime.UtcNow:yyyyMMddHHmmss}");

    /// <summary>
    /// The next CA becomes the CA and signs a new server certificate; both are kept in the folder.
    /// </summary>
    public void SwitchToNextCa()
    {
        (Ca, NextCa) = (NextCa!, null);
        Server = NewServer(Ca);
        File.WriteAllBytes(_caPath, Ca.Export(X509ContentType.Pfx));
        File.WriteAllBytes(_serverPath, Server.Export(X509ContentType.Pfx));
    }

    private static X509Certificate2 NewCa(string subject)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    private static X509Certificate2 NewServer(X509Certificate2 ca)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), RandomNumberGenerator.GetBytes(16));
        using var withKey = signed.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }

    public string CaPem => Ca.ExportCertificatePem();

    public string CaFingerprint => Ca.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();

    /// <summary>
    /// The thumbprint of the user's certificate, issued by this CA with its key into
    /// &lt;user&gt;-certificate.pfx in the folder (no password) at the first start, for a run to import;
    /// with a PIN, a smart card: &lt;user&gt;-card.cer and &lt;user&gt;-card.pfx, which the PIN opens.
    /// </summary>
    public string UserCertificate(string folder, string username, string? pin = null)
    {
        var path = Path.Combine(folder, pin == null ? $"{username}-certificate.pfx" : $"{username}-card.pfx");
        if (!File.Exists(path))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={username}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
            using var caKey = Ca.GetECDsaPrivateKey()!;
            using var signed = request.Create(Ca.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey),
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
            using var withKey = signed.CopyWithPrivateKey(key);
            File.WriteAllBytes(path, withKey.Export(X509ContentType.Pfx, pin));
            if (pin != null)
            {
                File.WriteAllText(Path.ChangeExtension(path, ".cer"), signed.ExportCertificatePem());
            }

            Console.WriteLine($"User certificate of '{username}' for import: {path}");
        }

        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, pin);
        return certificate.Thumbprint;
    }

    /// <summary>
    /// A client certificate for the PEM public key, named after the user.
    /// </summary>
    public string SignClientCertificate(string publicKeyPem, string subject)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        var request = new CertificateRequest(new X500DistinguishedName(subject), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var caKey = Ca.GetECDsaPrivateKey()!;
        using var certificate = request.Create(Ca.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(16));
        return certificate.ExportCertificatePem();
    }
}

// Stand-in for a smart card reader and its middleware: an inserted card is a pair of files in
// ~/.smartcard, <name>.cer with the card's certificate and <name>.pfx with its key, which only
// the card's PIN opens.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.SmartCard;

public static class SmartCardReader
{
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".smartcard");

    /// <summary>
    /// The certificates of the inserted cards; reading them needs no PIN.
    /// </summary>
    public static List<X509Certificate2> Certificates() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder, "*.cer").Select(X509CertificateLoader.LoadCertificateFromFile).ToList()
        : [];

    /// <summary>
    /// Whether the certificate with the thumbprint is on an inserted card.
    /// </summary>
    public static bool Holds(string thumbprint) => Certificates().Any(certificate => certificate.Thumbprint == thumbprint);

    /// <summary>
    /// Whether the PIN opens the key of the card whose certificate has the thumbprint.
    /// </summary>
    public static bool VerifyPin(string thumbprint, string pin)
    {
        using var key = OpenKey(thumbprint, pin);
        return key != null;
    }

    /// <summary>
    /// The card's certificate with its key, which the PIN opens; null for a wrong PIN.
    /// </summary>
    public static X509Certificate2? OpenKey(string thumbprint, string? pin)
    {
        foreach (var file in Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.cer") : [])
        {
            using var certificate = X509CertificateLoader.LoadCertificateFromFile(file);
            if (certificate.Thumbprint != thumbprint)
            {
                continue;
            }

            try
            {
                var key = X509CertificateLoader.LoadPkcs12FromFile(Path.ChangeExtension(file, ".pfx"), pin);
                return key.HasPrivateKey ? key : null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        return null;
    }
}

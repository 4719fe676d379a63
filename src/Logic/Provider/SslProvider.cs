using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// RSA key pairs for VPN certificates; the signed certificate and its key are joined as
    /// Base64 PKCS#12.
    /// </summary>
    public class SslProvider : ISslProvider
    {
        public KeyPair GenerateKeyPair()
        {
            using var rsa = RSA.Create(2048);
            return new KeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
        }

        public string CreateCertificate(KeyPair keyPair, string signedCertificate)
        {
            using var certificate = X509Certificate2.CreateFromPem(signedCertificate, keyPair.PrivateKey);
            return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
        }
    }
}

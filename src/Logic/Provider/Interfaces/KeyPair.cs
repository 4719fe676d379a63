namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// A key pair as PEM: the public key as SubjectPublicKeyInfo, the private key as PKCS#8.
    /// </summary>
    public class KeyPair(string publicKey, string privateKey)
    {
        public string PublicKey { get; } = publicKey;
        public string PrivateKey { get; } = privateKey;
    }
}

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ISslProvider
    {
        KeyPair GenerateKeyPair();

        /// <summary>
        /// The signed certificate joined with the key pair's private key.
        /// </summary>
        string CreateCertificate(KeyPair keyPair, string signedCertificate);
    }
}

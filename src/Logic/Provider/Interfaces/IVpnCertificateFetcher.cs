namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IVpnCertificateFetcher
    {
        /// <summary>
        /// The certificate the Controller signed for the public key, or null.
        /// </summary>
        string SignVpnCertificate(string rsaPublicKey);
    }
}

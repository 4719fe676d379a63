namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Which certificate must be fetched again: the VPN certificate, or the Controller's next CA.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        VpnCert,
        NextCaCert
    }
}

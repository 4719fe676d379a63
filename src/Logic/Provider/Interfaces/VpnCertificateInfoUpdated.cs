/*
 * A parameterless callback signature for news that VPN certificate information changed.
 */
namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void VpnCertificateInfoUpdated();
}

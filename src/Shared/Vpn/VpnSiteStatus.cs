/*
 * Site states; Down, being 0, is an unset field's default.
 */
namespace Shared.Vpn;

public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}

namespace Shared.Vpn;

/// <summary>
/// Why a tunnel could not be opened; the numbers are the tunnel library's.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    BadClientCertificate = 1,
    BadServerCertificate = 2,
    BadCACertificate = 3,
    ServerNameError = 4,
    CrlMissing = 5,
    CrlCertRevoked = 6,

    /// <summary>
    /// The gateway could not be reached; connecting is tried again.
    /// </summary>
    ConnectionFailed = 7
}

namespace Shared.Ssl.Exceptions;

/// <summary>
/// A server certificate was refused; InvalidCa tells that it did not chain to the expected CA.
/// </summary>
public class CertificateInvalidException(bool invalidCa)
    : Exception(invalidCa ? "The server certificate is not signed by the expected CA." : "The server certificate is not valid.")
{
    public bool InvalidCa { get; } = invalidCa;
}

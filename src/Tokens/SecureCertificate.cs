namespace Shared.Client.Tokens;

/// <summary>
/// A user certificate for sign-in; Id is its thumbprint, Pin the cached PIN of its key.
/// </summary>
public class SecureCertificate(string id, string subject)
{
    public string Id { get; } = id;
    public string Subject { get; } = subject;
    public string? Pin { get; set; }

    public void RemoveCertificatePin() => Pin = null;
}

/*
 * Creates the password expiration notice under one fixed id with no source or group. The timestamp
 * is kept as the given string and is not parsed.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class PasswordExpirationAction(string message, string expirationTimestamp) : UserAction(FixedId, message, null, null)
{
    private const string FixedId = "password-expiration";
    public string ExpirationTimestamp { get; } = expirationTimestamp;

    public override string ToString()
    {
        return "Message: " + Message + ", ExpirationTimestamp: " + ExpirationTimestamp;
    }

    public override string Type => "passwordExpiration";
}

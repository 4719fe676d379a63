namespace Shared.Client.Tokens;

/// <summary>
/// What a claims token says about the signed-in user.
/// </summary>
public class ClaimsTokenInfo
{
    public string TokenId { get; init; }
    public string Username { get; init; }
    public string DistinguishedName { get; init; }
    public DateTime ExpirationTime { get; init; }

    public override string ToString() => $"Id: {TokenId}, Username: {Username}, Expires: {ExpirationTime:u}";
}

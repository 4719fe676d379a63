namespace Shared.Client.Tokens;

/// <summary>
/// A claims token as issued by the Controller (Token) and what it says (Info).
/// </summary>
public class ClaimsToken(string token, ClaimsTokenInfo info)
{
    public string Token { get; } = token;
    public ClaimsTokenInfo Info { get; } = info;
}

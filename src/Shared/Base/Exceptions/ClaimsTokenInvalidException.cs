namespace Shared.Base.Exceptions;

/// <summary>
/// TokenId names the token the gateway refused.
/// </summary>
public class ClaimsTokenInvalidException(string message, Exception inner, string tokenId) : Exception(message, inner)
{
    public string TokenId { get; } = tokenId;
}

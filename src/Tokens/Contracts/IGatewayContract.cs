namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// A request to a Gateway; each carries the client's API version.
/// </summary>
public interface IGatewayContract
{
    int Version { set; }
}

/*
 * Four token states; Valid, being 0, is the default.
 */
namespace Shared.Client.Tokens;

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired,
    Missing
}

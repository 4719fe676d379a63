namespace Shared.Client.Tokens;

/// <summary>
/// One resource the user may reach, and the policies that grant it.
/// </summary>
public class Entitlement
{
    public string Name { get; init; }
    public string Host { get; init; }
    public List<string> PolicyNames { get; init; } = [];
}

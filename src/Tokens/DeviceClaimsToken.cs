using Shared.Base.Types;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims this device makes about itself; equal to another token with the same claims.
/// </summary>
public class DeviceClaimsToken
{
    private const string ReasonKey = "reason";

    public ComparableDictionary Plain { get; } = new();

    public void AddClaim(string key, object value)
    {
        lock (Plain)
        {
            Plain[key] = value;
        }
    }

    public void AddClaims(ComparableDictionary claims)
    {
        foreach (var claim in claims)
        {
            AddClaim(claim.Key, claim.Value);
        }
    }

    /// <summary>
    /// Reasons are kept under "reason", by the claim suffix they answer.
    /// </summary>
    public void AddReasonClaim(string claimSuffix, string value)
    {
        lock (Plain)
        {
            var reasons = Plain.TryGetValue(ReasonKey, out var existing) && existing is ComparableDictionary dictionary
                ? new ComparableDictionary(dictionary)
                : new ComparableDictionary();
            reasons[claimSuffix] = value;
            Plain[ReasonKey] = reasons;
        }
    }

    public override bool Equals(object? obj) => obj is DeviceClaimsToken other && Plain.Equals(other.Plain);

    public override int GetHashCode() => Plain.GetHashCode();

    public override string ToString() => string.Join(", ", Plain.Keys);
}

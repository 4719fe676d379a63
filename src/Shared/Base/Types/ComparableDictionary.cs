namespace Shared.Base.Types;

/// <summary>
/// A claim dictionary that equals another with the same keys and equal values.
/// </summary>
public class ComparableDictionary : Dictionary<string, object>
{
    public ComparableDictionary()
    {
    }

    public ComparableDictionary(IDictionary<string, object> items) : base(items)
    {
    }

    public override bool Equals(object? obj)
    {
        return obj is ComparableDictionary other && Count == other.Count &&
               this.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
    }

    public override int GetHashCode() => Keys.Aggregate(17, (hash, key) => unchecked(hash ^ key.GetHashCode()));
}

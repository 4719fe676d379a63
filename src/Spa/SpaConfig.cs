namespace Shared.Client.Spa;

/// <summary>
/// The single packet authorization a gateway expects: the key and its name.
/// </summary>
public class SpaConfig
{
    private const string BuiltInName = "builtin";

    public string Name { get; set; }
    public string Key { get; set; }

    public static SpaConfig BuiltIn() => new() { Name = BuiltInName };

    public override bool Equals(object? obj) => obj is SpaConfig other && Name == other.Name && Key == other.Key;

    public override int GetHashCode() => HashCode.Combine(Name, Key);
}

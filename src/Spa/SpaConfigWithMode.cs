namespace Shared.Client.Spa;

/// <summary>
/// A SPA configuration with the way it is sent: "tcp" with a key, "disabled" without one.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public string Mode { get; set; } = "disabled";

    public static SpaConfigWithMode From(SpaConfig spa) => new()
    {
        Name = spa.Name,
        Key = spa.Key,
        Mode = string.IsNullOrEmpty(spa.Key) ? "disabled" : "tcp"
    };
}

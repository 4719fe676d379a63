namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Names the Controller that pushes a profile configuration: its CA fingerprint and host.
/// </summary>
public class ConfiguringCollectiveIdentifier(string caFingerprint, string controllerHost)
{
    public string CaFingerprint { get; } = caFingerprint;
    public string ControllerHost { get; } = controllerHost;
}

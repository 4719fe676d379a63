using System.Reflection;

namespace Shared.Utility.Version;

/// <summary>
/// The version of this program, as its assembly states it.
/// </summary>
public class ApplicationVersion(string version)
{
    public string Version { get; } = version;

    public static ApplicationVersion Current()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        return new ApplicationVersion(version.Split('+')[0]);
    }
}

using Shared.Client.App;

namespace Shared.Client.Tests.Support;

/// <summary>
/// The client program, started as Program starts it, over a data folder of its own.
/// </summary>
public sealed class TestClient : IDisposable
{
    public TestClient(string? dataFolder = null, string? settingsJson = null)
    {
        DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("client-test-").FullName;
        if (settingsJson != null)
        {
            File.WriteAllText(Path.Combine(DataFolder, "settings.json"), settingsJson);
        }

        Host = ClientHost.Start(DataFolder, 0);
    }

    public string DataFolder { get; }

    public ClientHost Host { get; }

    public UiConnection Connect() => new(Host.UiPort);

    /// <summary>
    /// A UI that has said ready.
    /// </summary>
    public UiConnection ConnectReady(bool autoLogin = false, string? storedSettingsBlob = null)
    {
        var ui = Connect();
        ui.Result("ready", new { autoLogin, storedSettingsBlob });
        return ui;
    }

    public bool WaitUntilStopped(TimeSpan timeout) => Host.Stopped.Wait(timeout);

    public void Dispose()
    {
        Host.Stop();
        WaitUntilStopped(TimeSpan.FromSeconds(30));
    }
}

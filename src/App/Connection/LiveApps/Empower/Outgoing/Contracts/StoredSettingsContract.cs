using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The secure storage as a blob for the UI to keep and hand back with ready.
/// </summary>
public class StoredSettingsContract
{
    [JsonPropertyName("storedSettingsBlob")] public string StoredSettingsBlob { get; set; }
}

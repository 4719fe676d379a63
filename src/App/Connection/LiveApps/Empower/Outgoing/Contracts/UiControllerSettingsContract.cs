/*
 * Turns the Controller-defined client settings into three nullable flags for the UI, mapping each
 * Toggle the same way through Enforced.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The settings the Controller enforces: true or false, or null where the user decides.
/// </summary>
public class UiControllerSettingsContract
{
    [JsonPropertyName("autoStart")] public bool? AutoStart { get; set; }
    [JsonPropertyName("keepMeSignedIn")] public bool? KeepMeSignedIn { get; set; }
    [JsonPropertyName("samlAutoSignIn")] public bool? SamlAutoSignIn { get; set; }

    /// <summary>
    /// A null settings object makes all three flags null.
    /// </summary>
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings? settings)
    {
        return new UiControllerSettingsContract
        {
            AutoStart = Enforced(settings?.AutoStart),
            KeepMeSignedIn = Enforced(settings?.KeepMeSignedIn),
            SamlAutoSignIn = Enforced(settings?.SamlAutoSignIn)
        };
    }

    /// <summary>
    /// Enabled maps to true and Disabled to false; a null toggle or any other Toggle value falls to
    /// null.
    /// </summary>
    private static bool? Enforced(Toggle? toggle) => toggle switch
    {
        Toggle.Enabled => true,
        Toggle.Disabled => false,
        _ => null
    };
}

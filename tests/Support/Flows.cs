using System.Text.Json.Nodes;

namespace Shared.Client.Tests.Support;

/// <summary>
/// What a UI does to add a profile and sign in, and what it reads from the state.
/// </summary>
public static class Flows
{
    public static JsonArray Actions(this JsonObject model) => model["actions"]!.AsArray();

    public static bool HasAction(this JsonObject model, string type) => model.Actions().Any(action => (string?)action!["type"] == type);

    public static string? Username(this JsonObject model) => (string?)model["session"]!["username"];

    /// <summary>
    /// Adds the profile of the link; the sign-in form of its session is shown.
    /// </summary>
    public static string AddProfile(this UiConnection ui, string link)
    {
        var id = (string)ui.Result("setProvidedUrl", new { url = link })!;
        ui.WaitForModel(model => (string?)model["selectedProfile"] == id && model.HasAction("loginCredentials"));
        return id;
    }

    /// <summary>
    /// Signs in as the test user; the session is signed in once it is no longer idle.
    /// </summary>
    public static JsonObject SignIn(this UiConnection ui, bool rememberMe = false)
    {
        ui.Result("loginCredentials", new { username = TestCollective.Username, password = TestCollective.Password, rememberMe });
        return ui.WaitForModel(model => model.Username() == TestCollective.Username && (string?)model["connectionStatus"] != "idle");
    }
}

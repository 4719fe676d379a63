/*
 * Client options the Controller sets, each Default, Enabled or Disabled. ToString names all three
 * with their values.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ControllerDefinedClientSettings
{
    public Toggle AutoStart { get; set; }
    public Toggle KeepMeSignedIn { get; set; }
    public Toggle SamlAutoSignIn { get; set; }

    public override string ToString() => $"AutoStart: {AutoStart}, KeepMeSignedIn: {KeepMeSignedIn}, SamlAutoSignIn: {SamlAutoSignIn}";
}

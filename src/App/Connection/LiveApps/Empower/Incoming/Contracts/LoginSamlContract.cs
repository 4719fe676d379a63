/*
 * Incoming payload: an optional live-app instance Guid and a switch-user flag.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginSamlContract
{
    public Guid? LiveAppInstance { get; set; }
    public bool SwitchUser { get; set; }
}

/*
 * Incoming payload holding the new AutoStart setting as one boolean.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoStartContract
{
    public bool AutoStart { get; set; }
}

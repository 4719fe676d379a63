/*
 * Incoming payload holding the new AutoSaml setting as one boolean.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoSamlContract
{
    public bool AutoSaml { get; set; }
}

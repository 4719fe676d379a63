/*
 * Incoming payload holding the id of the profile to switch to.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetProfileContract
{
    public string Profile { get; set; }
}

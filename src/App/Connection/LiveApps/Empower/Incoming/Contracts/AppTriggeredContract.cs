/*
 * Incoming payload holding a single non-nullable Id string.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppTriggeredContract
{
    public string Id { get; set; }
}

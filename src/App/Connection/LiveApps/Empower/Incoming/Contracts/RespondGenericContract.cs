/*
 * Incoming reply that only names a pending action by its Id.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondGenericContract
{
    public string Id { get; set; }
}

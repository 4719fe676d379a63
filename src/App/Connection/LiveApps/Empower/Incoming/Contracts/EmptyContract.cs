/*
 * Incoming payload with no members, for calls carrying no data.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class EmptyContract
{
}

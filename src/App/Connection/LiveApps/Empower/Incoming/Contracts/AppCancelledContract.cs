/*
 * Incoming payload holding only an Id, which may be null.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppCancelledContract
{
    public string? Id { get; set; }
}

/*
 * Incoming reply with an action Id and the Reason text to submit.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondReasonContract
{
    public string Id { get; set; }
    public string Reason { get; set; }
}

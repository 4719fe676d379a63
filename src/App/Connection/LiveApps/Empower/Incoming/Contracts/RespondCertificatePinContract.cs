/*
 * Incoming reply naming a pending action by Id and giving its Pin.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCertificatePinContract
{
    public string Id { get; set; }
    public string Pin { get; set; }
}

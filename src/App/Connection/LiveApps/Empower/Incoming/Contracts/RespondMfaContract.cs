/*
 * Incoming reply with an action Id and a Pin, used as Fido2Pin.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondMfaContract
{
    public string Id { get; set; }
    public string Pin { get; set; }
}

/*
 * Incoming payload carrying nothing but a single Pin string.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginMfaCodeContract
{
    public string Pin { get; set; }
}

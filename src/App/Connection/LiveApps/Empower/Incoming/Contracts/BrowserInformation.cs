/*
 * Browser name and version, nested in the system-information payload.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class BrowserInformation
{
    public string Name { get; set; }
    public string Version { get; set; }
}

/*
 * Incoming payload describing the client: locale, OS, device id, host and a nested
 * BrowserInformation that may be absent.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetSystemInformationContract
{
    public string Locale { get; set; }
    public string Os { get; set; }
    public string DeviceId { get; set; }
    public BrowserInformation Browser { get; set; }
    public string Host { get; set; }
}

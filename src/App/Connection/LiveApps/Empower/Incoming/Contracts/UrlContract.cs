/*
 * Incoming payload with a profile link Url and whether auto-login is requested.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class UrlContract
{
    public string Url { get; set; }
    public bool AutoLogin { get; set; }
}

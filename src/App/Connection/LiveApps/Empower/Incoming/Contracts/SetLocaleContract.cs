/*
 * Incoming payload holding the locale string handed to SetLocale.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetLocaleContract
{
    public string Locale { get; set; }
}

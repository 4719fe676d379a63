/*
 * Incoming payload holding the new KeepCredentials setting as one boolean.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetKeepCredentialsContract
{
    public bool KeepCredentials { get; set; }
}

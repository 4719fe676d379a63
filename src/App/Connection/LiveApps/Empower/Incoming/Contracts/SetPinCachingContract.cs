/*
 * Incoming payload holding the new PinCaching setting as one boolean.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetPinCachingContract
{
    public bool PinCaching { get; set; }
}

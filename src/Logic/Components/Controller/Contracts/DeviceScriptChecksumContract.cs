/*
 * A device script's name and checksum. ToString gives only the name.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptChecksumContract
{
    public string Name { get; set; }
    public string Checksum { get; set; }

    public override string ToString() => Name;
}

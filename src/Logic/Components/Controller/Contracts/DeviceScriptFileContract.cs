/*
 * One device script: its name and its content as text.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptFileContract
{
    public string Name { get; set; }
    public string Content { get; set; }
}

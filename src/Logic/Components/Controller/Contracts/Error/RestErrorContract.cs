/*
 * A REST error body that holds only a message.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class RestErrorContract
{
    public string Message { get; set; }
}

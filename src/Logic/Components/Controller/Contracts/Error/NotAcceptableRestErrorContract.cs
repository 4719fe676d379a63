using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The body of a 406 answer: the highest API version the Controller speaks.
/// </summary>
public class NotAcceptableRestErrorContract
{
    public string Message { get; set; }
    public int MaxVersion { get; set; }

    /// <summary>
    /// An empty or unreadable body gives a contract with MaxVersion 0.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        try
        {
            return string.IsNullOrEmpty(body) ? new() : Serializer.ToObject<NotAcceptableRestErrorContract>(body) ?? new();
        }
        catch (FormatException)
        {
            return new();
        }
    }
}

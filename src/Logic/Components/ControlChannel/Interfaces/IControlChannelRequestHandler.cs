namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// A request to a Gateway that is answered later.
/// </summary>
public interface IControlChannelRequestHandler
{
    bool ResultCollected();

    /// <summary>
    /// The answer; a refusal is thrown as the exception the Gateway's error maps to.
    /// </summary>
    bool GetResult();
}

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The Controller's message of the day.
/// </summary>
public class MotdConsumable(string message, bool fullScreen) : IConsumable
{
    public string Message { get; } = message;
    public bool FullScreen { get; } = fullScreen;

    public static MotdConsumable GetFullScreen(string messageOfTheDay) => new(messageOfTheDay, true);
}

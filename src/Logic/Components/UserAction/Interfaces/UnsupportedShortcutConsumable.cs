namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// A client app shortcut this system could not open.
/// </summary>
public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// A profile configuration pushed by the Controller, applied once the user agrees.
/// </summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Func<Task> ApplyProfileConfiguration { get; } = applyProfileConfiguration;
}

using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A prompt the user answers in the UI, found by its Id; Type tells the UI which form to show.
/// Actions of one group are alternatives and leave together.
/// </summary>
public abstract class UserAction : Action, IUserAction
{
    protected UserAction(string id, string message, string? source, string? groupId)
    {
        Id = id;
        Message = message;
        Source = source;
        if (groupId != null)
        {
            GroupIds.Add(groupId);
        }
    }

    public string Id { get; }
    public string Message { get; set; }
    public string? Source { get; }
    public abstract string Type { get; }
    public bool Initializing { get; set; }
    public bool Active { get; private set; }
    public bool Dismissable { get; set; }
    public bool NotSupported { get; set; }

    public void Activate() => Active = true;

    public void Deactivate() => Active = false;

    public virtual void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }
}

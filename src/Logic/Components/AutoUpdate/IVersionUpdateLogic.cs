namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Downloads a new client version and offers it to the user.
    /// </summary>
    public interface IVersionUpdateLogic
    {
        event UpdateStateChangedDelegate UpdateStateChanged;

        bool TriggerVersionUpdate(string url, bool forceUpdate);
    }
}

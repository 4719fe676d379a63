/*
 * The three states a client update reports: downloading, complete, error.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public enum UpdateClientState
    {
        Downloading,
        Complete,
        Error
    }
}

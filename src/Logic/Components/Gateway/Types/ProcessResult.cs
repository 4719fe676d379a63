/*
 * Lists four outcomes: success, continue, failed and aborted.
 */
namespace Shared.Client.Logic.Components.Gateway.Types
{
    public enum ProcessResult
    {
        Success,
        Continue,
        Failed,
        Aborted
    }
}

/*
 * A request's result, with the error when one came.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class AsyncRequestResult<T>(T result, Exception? error)
{
    public T Result { get; } = result;
    public Exception? Error { get; } = error;
}

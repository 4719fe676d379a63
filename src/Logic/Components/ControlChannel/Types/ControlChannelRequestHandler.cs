/*
 * CreateRequest returns the callback that a request runs on completion. The callback logs the
 * answer and stores it in a volatile field, so other threads see it. ResultCollected is true once
 * the answer is stored. GetResult then returns the result, or throws the stored error, or throws
 * InvalidOperationException if it is called before any answer.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Holds the answer to one request once its callback has run.
/// </summary>
public class ControlChannelRequestHandler(string debugName) : IControlChannelRequestHandler
{
    private volatile AsyncRequestResult<bool>? _result;

    public Action<AsyncRequestResult<bool>, string> CreateRequest()
    {
        return (result, requesterName) =>
        {
            Log.Debug(debugName.CreateCallerLog($"{requesterName} answered: {result.Result}{(result.Error == null ? "" : $" ({result.Error.Message})")}"));
            _result = result;
        };
    }

    public bool ResultCollected() => _result != null;

    public bool GetResult()
    {
        var result = _result ?? throw new InvalidOperationException("The request has not been answered yet.");
        if (result.Error != null)
        {
            throw result.Error;
        }

        return result.Result;
    }
}

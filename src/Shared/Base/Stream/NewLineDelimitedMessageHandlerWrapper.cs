/*
 * Forwards each member of StreamJsonRpc's IJsonRpcMessageHandler to one
 * NewLineDelimitedMessageHandler built over the given streams. It adds disposal in two forms:
 * DisposeAsync passes the handler's disposal through, and Dispose waits for it.
 */
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Base.Stream;

/// <summary>
/// JSON-RPC messages as lines of text over a stream; disposing it closes the stream.
/// </summary>
public class NewLineDelimitedMessageHandlerWrapper(System.IO.Stream writer, System.IO.Stream reader, IJsonRpcMessageTextFormatter formatter)
    : IJsonRpcMessageHandler, IAsyncDisposable, IDisposable
{
    private readonly NewLineDelimitedMessageHandler _handler = new(writer, reader, formatter);

    public bool CanRead => _handler.CanRead;

    public bool CanWrite => _handler.CanWrite;

    public IJsonRpcMessageFormatter Formatter => _handler.Formatter;

    public ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken) => _handler.ReadAsync(cancellationToken);

    public ValueTask WriteAsync(JsonRpcMessage jsonRpcMessage, CancellationToken cancellationToken) => _handler.WriteAsync(jsonRpcMessage, cancellationToken);

    public ValueTask DisposeAsync() => new(_handler.DisposeAsync());

    /// <summary>
    /// Blocks the calling thread until the asynchronous disposal ends; a failure surfaces wrapped
    /// in an AggregateException.
    /// </summary>
    public void Dispose() => _handler.DisposeAsync().Wait();
}

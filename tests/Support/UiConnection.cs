/*
 * Acts as the UI end of a JSON-RPC link in tests. It connects over TCP and writes one JSON request
 * per line, while a background thread parses each received line and appends it to a shared list.
 * Each wait locks that list, scans it for a match, and blocks until the reader thread signals a
 * new message or the deadline passes. Matched messages are not removed, so one message can satisfy
 * several waits until ForgetReceived clears the list.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Client.Tests.Support;

/// <summary>
/// Plays the UI: newline-delimited JSON-RPC over TCP to the client, keeping every message received.
/// </summary>
public sealed class UiConnection : IDisposable
{
    /// <summary>
    /// Deadline used when a wait is given no timeout.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly TcpClient _client = new();
    private readonly StreamWriter _writer;
    private readonly List<JsonObject> _messages = [];
    /// <summary>
    /// Incremented atomically in Call, so concurrent calls get distinct ids; the first request gets
    /// 1.
    /// </summary>
    private int _lastId;

    public UiConnection(int port)
    {
        _client.Connect("127.0.0.1", port);
        var stream = _client.GetStream();
        _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        var reader = new StreamReader(stream);
        new Thread(() =>
        {
            try
            {
                // ReadLine returns null when the stream ends, which stops the loop; IO or dispose
                // errors raised by closing the connection end the thread quietly.
                while (reader.ReadLine() is { } line)
                {
                    lock (_messages)
                    {
                        _messages.Add(JsonNode.Parse(line)!.AsObject());
                        // Wakes every blocked waiter so each rechecks its own predicate against
                        // the new message.
                        Monitor.PulseAll(_messages);
                    }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The answer to the request: its "result" or "error".
    /// </summary>
    public JsonObject Call(string method, object? parameters = null)
    {
        var id = Interlocked.Increment(ref _lastId);
        // Missing parameters are sent as an empty object rather than null.
        _writer.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters ?? new { } }));
        // Matching on id skips notifications and answers to other calls.
        return WaitFor(message => message["id"]?.GetValue<int>() == id);
    }

    /// <summary>
    /// The result of a call that must succeed.
    /// </summary>
    public JsonNode? Result(string method, object? parameters = null)
    {
        var answer = Call(method, parameters);
        Assert.False(answer.ContainsKey("error"), $"{method} failed: {answer["error"]}");
        return answer["result"];
    }

    /// <summary>
    /// The params of the first notification of the method that matches, waiting for it.
    /// </summary>
    public JsonObject WaitForNotification(string method, Func<JsonObject, bool> matches, TimeSpan? timeout = null) =>
        WaitFor(message => (string?)message["method"] == method && matches(message["params"]!.AsObject()), timeout)["params"]!.AsObject();

    /// <summary>
    /// Later waits see only what is received from now on.
    /// </summary>
    public void ForgetReceived()
    {
        lock (_messages)
        {
            _messages.Clear();
        }
    }

    public JsonObject WaitForModel(Func<JsonObject, bool> matches, TimeSpan? timeout = null) => WaitForNotification("setModel", matches, timeout);

    private JsonObject WaitFor(Func<JsonObject, bool> matches, TimeSpan? timeout = null)
    {
        // The deadline is fixed once, so repeated wakeups never extend the total wait.
        var end = DateTime.UtcNow + (timeout ?? Timeout);
        lock (_messages)
        {
            while (true)
            {
                var found = _messages.FirstOrDefault(matches);
                if (found != null)
                {
                    return found;
                }

                var left = end - DateTime.UtcNow;
                // Monitor.Wait releases the lock while blocked and returns false on timeout; the
                // error then shows the last five messages received.
                if (left <= TimeSpan.Zero || !Monitor.Wait(_messages, left))
                {
                    throw new TimeoutException("The client did not send the message awaited. Received: " + string.Join("\n", _messages.TakeLast(5)));
                }
            }
        }
    }

    public void Dispose() => _client.Dispose();
}

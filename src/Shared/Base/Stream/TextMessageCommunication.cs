/*
 * Bridges code that deals in whole string messages to a byte stream read and written as
 * newline-delimited text. Receive appends a message and a newline to a Pipe, whose reader side is
 * what every MessageStream reads. Bytes written to a MessageStream are gathered until a newline,
 * and each non-empty line is passed to the send callback. Close, called directly or reached by
 * disposing any stream from AsStream, completes the pipe: readers then see end of stream, and
 * later Receive calls are dropped.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// A text message channel whose other end is code: each line written to the stream is handed to
/// send, and each message given to Receive is read from the stream as a line.
/// </summary>
public class TextMessageCommunication(Action<string> send) : ITextMessageCommunication
{
    /// <summary>
    /// Shared by all streams from AsStream; it also serves as the lock that orders Receive against
    /// Close.
    /// </summary>
    private readonly Pipe _incoming = new();
    private readonly Action<string> _send = send;
    /// <summary>
    /// Guarded by the lock on _incoming; once true, it never becomes false again.
    /// </summary>
    private bool _closed;

    public System.IO.Stream AsStream(string name) => new MessageStream(this);

    public void Receive(string message)
    {
        // The lock stops Receive from writing after Close has completed the writer, and keeps
        // concurrent messages from interleaving their bytes.
        lock (_incoming)
        {
            if (_closed)
            {
                return;
            }

            // For example, Receive("hi") writes the three bytes h, i and newline.
            _incoming.Writer.Write(Encoding.UTF8.GetBytes(message + "\n"));
            // Waits for the flush, so Receive blocks while the pipe is over its pause threshold
            // and nothing reads it; Close waits behind it for the lock.
            _incoming.Writer.FlushAsync().AsTask().Wait();
        }
    }

    /// <summary>
    /// Ends the stream: reading it returns end of stream.
    /// </summary>
    public void Close()
    {
        lock (_incoming)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            // Readers can still drain what is buffered, then read 0 bytes.
            _incoming.Writer.Complete();
        }

    }

    /// <summary>
    /// Each AsStream call returns a new one, but all of them read the same pipe and write to the
    /// same send.
    /// </summary>
    private class MessageStream(TextMessageCommunication owner) : System.IO.Stream
    {
        private readonly System.IO.Stream _reader = owner._incoming.Reader.AsStream();
        /// <summary>
        /// Collects the bytes of the line being written until a newline arrives, and is reused for
        /// every line.
        /// </summary>
        private readonly MemoryStream _line = new();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Blocks until Receive adds bytes or Close completes the pipe.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => _reader.ReadAsync(buffer, offset, count, cancellationToken);

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => _reader.ReadAsync(buffer, cancellationToken);

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_line)
            {
                // Lines are split on the newline byte alone. UTF-8 never uses that byte inside a
                // multibyte character, so a character split across Write calls stays whole in
                // _line.
                for (var i = offset; i < offset + count; i++)
                {
                    if (buffer[i] != (byte)'\n')
                    {
                        _line.WriteByte(buffer[i]);
                        continue;
                    }

                    // GetBuffer avoids a copy, so only the first Length bytes are valid. A
                    // trailing carriage return is dropped, so the bytes "ok\r\n" send "ok", the
                    // same as "ok\n".
                    var message = Encoding.UTF8.GetString(_line.GetBuffer(), 0, (int)_line.Length).TrimEnd('\r');
                    _line.SetLength(0);
                    // A bare newline, or a carriage return followed by a newline, sends nothing.
                    if (message.Length > 0)
                    {
                        // send runs on the writing thread while _line is locked, so a slow send
                        // holds up other writes.
                        owner._send(message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; the cancellation token is not checked.
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Copies the bytes into an array to reuse the synchronous path; the write is finished
            // before the task is returned.
            Write(buffer.ToArray(), 0, buffer.Length);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Lines reach send as soon as their newline is written, so there is nothing left to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing any one stream closes the owner for all of its streams.
                owner.Close();
            }

            base.Dispose(disposing);
        }
    }
}

using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// A text message channel over a stream, such as a UI's TCP connection.
/// </summary>
public class StreamCommunication(System.IO.Stream stream) : ITextMessageCommunication
{
    public System.IO.Stream AsStream(string name) => stream;
}

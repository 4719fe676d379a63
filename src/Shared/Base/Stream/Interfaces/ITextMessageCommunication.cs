namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A channel of text messages, read and written as one stream of newline-delimited messages.
/// </summary>
public interface ITextMessageCommunication
{
    System.IO.Stream AsStream(string name);
}

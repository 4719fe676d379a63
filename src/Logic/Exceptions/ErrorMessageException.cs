using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A failure with the message to show the user; the detailed message, when given, is shown with it.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : this(message, 0)
    {
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    public ErrorMessageException(string message, string? detailedMessage) : base(message)
    {
        ErrorMessage = new ErrorMessage(string.IsNullOrEmpty(detailedMessage) ? message : $"{message} ({detailedMessage})");
    }

    public ErrorMessage ErrorMessage { get; }
}

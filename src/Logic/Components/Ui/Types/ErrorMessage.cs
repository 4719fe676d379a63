/*
 * Pairs an error text with a numeric code that defaults to 0. HasError is false for a null
 * ErrorMessage and for a null or empty text, and ToString turns a null text into an empty string.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage(string message, int code = 0)
{
    public string Message { get; } = message;
    public int Code { get; } = code;

    public override string ToString()
    {
        return string.IsNullOrEmpty(Message) ? "" : Message;
    }
}

public static class ErrorMessageExtensions
{
    public static bool HasError(this ErrorMessage errorMessage) => !string.IsNullOrEmpty(errorMessage?.Message);
}

/*
 * Wraps an exception with the highest API version from the error body, or 0 when the body is null.
 */
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

public class ControllerApiVersionIncompatibleException(string message, Exception inner, NotAcceptableRestErrorContract body)
    : Exception(message, inner)
{
    public int MaxVersion { get; } = body?.MaxVersion ?? 0;
}

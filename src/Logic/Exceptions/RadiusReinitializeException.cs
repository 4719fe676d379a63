using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A RADIUS challenge was refused and a new one must be requested.
/// </summary>
public class RadiusReinitializeException(HttpException inner, string? message) : Exception(message ?? inner.Message, inner)
{
}

/*
 * An exception that carries only a message, caught by its type.
 */
namespace Shared.Service.Exceptions;

public class OnboardingProviderNotSupportedException(string message) : Exception(message)
{
}

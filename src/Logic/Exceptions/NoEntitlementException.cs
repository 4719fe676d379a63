/*
 * Thrown with a fixed message when no entitlement token was issued.
 */
namespace Shared.Client.Logic.Exceptions;

public class NoEntitlementException() : Exception("No entitlement token was issued.")
{
}

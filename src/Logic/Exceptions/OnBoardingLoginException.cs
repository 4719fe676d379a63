namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The first sign-in step of an on-boarding has expired and must be done again.
/// </summary>
public class OnBoardingLoginException() : Exception("The on-boarding sign-in has expired.")
{
}

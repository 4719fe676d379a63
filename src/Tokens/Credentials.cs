/*
 * A read-only username and password pair; neither value is checked.
 */
namespace Shared.Client.Tokens;

public class Credentials(string username, string password)
{
    public string Username { get; } = username;
    public string Password { get; } = password;
}

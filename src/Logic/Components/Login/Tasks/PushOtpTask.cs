namespace Shared.Client.Logic.Components.Login.Tasks;

/// <summary>
/// Waits for the user to approve a push sign-in until canceled.
/// </summary>
public class PushOtpTask
{
    public bool Canceled { get; set; }
}

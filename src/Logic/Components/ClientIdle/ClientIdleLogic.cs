using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Every few seconds hands the system's user idle time to each session, which signs out when its
/// policy's inactivity time-out has passed.
/// </summary>
public class ClientIdleLogic(ISystemInformationProvider systemInformationProvider) : IClientIdleLogic
{
    private const int CheckIntervalSeconds = 5;
    private readonly RetryTimer _checkTimer = new(CheckIntervalSeconds, RetryTimer.Behavior.Inactive);

    public Task Process(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        if (!_checkTimer.HasTimedOut(currentTime))
        {
            return Task.CompletedTask;
        }

        _checkTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
        var userSecondsIdle = systemInformationProvider.SystemIdleTime;
        foreach (var sessionLogic in sessionLogics.OfType<SessionLogic>().ToList())
        {
            sessionLogic.EvaluateIdleTimeout(userSecondsIdle, currentTime);
        }

        return Task.CompletedTask;
    }
}

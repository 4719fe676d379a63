using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signed in. The session shows Connecting until a site is connected or connectingStatusTimeout
/// seconds have passed, and Connected after.
/// </summary>
public class LoggedInState(SessionLogic sessionLogic, int connectingStatusTimeout)
    : SessionLogicState(sessionLogic, ConnectionStatus.Connecting)
{
    private Time? _connectingSince;

    public override void Process(Time currentTime)
    {
        SessionLogic.ProcessSubLogic(currentTime);
        if (ConnectionStatus != ConnectionStatus.Connecting)
        {
            _connectingSince = null;
            return;
        }

        _connectingSince ??= currentTime;
        if (SessionLogic.GetConnectedSites() != SessionLogic.ConnectedSitesStatus.None ||
            currentTime >= _connectingSince.Value + connectingStatusTimeout)
        {
            ConnectionStatus = ConnectionStatus.Connected;
        }
    }
}

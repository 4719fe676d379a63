using Shared.Base.Types;
using Shared.Client.Logic.Base.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of a session: Idle, then LoggingIn, LoggedIn and Disconnecting, which leads to LoggingIn
/// again. A transition leaves the old state's parts behind and builds the new state's.
/// </summary>
public abstract class SessionLogicState(SessionLogic sessionLogic, ConnectionStatus connectionStatus) : IInternalState
{
    private ConnectionStatus _connectionStatus = connectionStatus;

    protected SessionLogic SessionLogic { get; } = sessionLogic;

    public ConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (_connectionStatus == value)
            {
                return;
            }

            _connectionStatus = value;
            SessionLogic.HandleConnectionStatusChanged();
        }
    }

    public abstract void Process(Time currentTime);

    /// <summary>
    /// False, and nothing changes, when the session can't go from this state to the new one.
    /// </summary>
    public bool DoTransition(SessionLogicState newState)
    {
        var allowed = (this, newState) switch
        {
            (IdleState, LoggingInState) or (LoggingInState, LoggedInState) or (LoggedInState, DisconnectingState)
                or (DisconnectingState, LoggingInState) => true,
            _ => false
        };
        if (!allowed)
        {
            Log.Debug($"No transition from '{this}' to '{newState}'.");
            return false;
        }

        SessionLogic.DiscardState(this);
        SessionLogic.PrepareState(newState);
        return true;
    }

    public override string ToString() => GetType().Name;
}

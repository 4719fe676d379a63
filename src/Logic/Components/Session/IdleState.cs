/*
 * The state before any sign-in: it reports Idle, does nothing on each tick and may only move to
 * LoggingIn.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

public class IdleState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Idle)
{
    public override void Process(Time currentTime)
    {
    }
}

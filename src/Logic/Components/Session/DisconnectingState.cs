/*
 * The session state that reports Disconnecting and hands every Process tick to
 * SessionLogic.ProcessDisconnecting; its only allowed next state is LoggingIn.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

public class DisconnectingState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Disconnecting)
{
    public override void Process(Time currentTime) => SessionLogic.ProcessDisconnecting();
}

/*
 * Creates EmpowerLiveApp instances over a text channel, all sharing one status provider and web
 * flag.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

public class EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
{
    public EmpowerLiveApp Create(ITextMessageCommunication communication, bool isMainConnection) =>
        new(communication, statusProvider, isMainConnection, isWeb);
}

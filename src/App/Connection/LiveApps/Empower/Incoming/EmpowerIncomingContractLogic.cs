using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Carries out the UI's calls on the logic thread and hands back their answers.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider) : IDisposable
{
    private readonly LogicDispatcher _dispatcher = LogicDispatcher.For(statusProvider);

    public object ContractResponse<T>(ContractLogic<T> contractLogic)
    {
        return contractLogic.RunsOnLogicThread
            ? _dispatcher.Invoke(() => contractLogic.Execute(statusProvider))!
            : contractLogic.Execute(statusProvider);
    }

    /// <summary>
    /// Ready runs whole on the logic thread, so no session is made before it has set auto sign-in.
    /// </summary>
    public void Ready(ReadyParams readyParams) => _dispatcher.Invoke(() =>
    {
        statusProvider.Ready(readyParams);
        return null;
    });

    /// <summary>
    /// Signs out; the stored credentials go unless the keep-credentials setting is on.
    /// </summary>
    public void Logout() => _dispatcher.Invoke(() =>
    {
        statusProvider.Logout(!statusProvider.AppSettings.KeepCredentials);
        return null;
    });

    public void Suspend() => _dispatcher.Invoke(() =>
    {
        statusProvider.Suspend();
        return null;
    });

    public void Resume() => _dispatcher.Invoke(() =>
    {
        statusProvider.Resume();
        return null;
    });

    public void Shutdown() => statusProvider.Shutdown();

    public void Dispose()
    {
    }
}

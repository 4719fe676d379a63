/*
 * Builds every client part over the data folder, then splits the work between two threads. A
 * background thread turns each loopback TCP connection into a live UI app. A foreground logic
 * thread, every 200 ms, runs dispatched UI work and processes the sessions once ready. For
 * Headless and Service clients, it also answers sign-in prompts from configuration.json. Stop only
 * sets an event; the logic thread then tears everything down and completes Stopped.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Platform;
using Shared.Client.App.Storage;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Proxy;
using Shared.Service.Exceptions;

namespace Shared.Client.App;

/// <summary>
/// The running client: creates its parts over a data folder, serves UIs on 127.0.0.1 and runs the
/// logic loop, until the UI quits or the lost main UI asks for shutdown. A desktop client starts
/// its sessions once a UI is ready; the other client types start them at once.
/// </summary>
public class ClientHost
{
    private const int LoopIntervalMilliseconds = 200;

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Stopped from running inline on the logic
    /// thread when RunLogic calls SetResult.
    /// </summary>
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by Stop from any thread; the logic loop waits on it instead of sleeping, so it ends
    /// without sitting out the rest of the interval.
    /// </summary>
    private readonly ManualResetEventSlim _stopRequested = new();
    private readonly TcpListener _listener;
    private readonly LiveAppHandler _liveAppHandler;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly ProxyVpnDevice _vpnDevice;
    private readonly LogicDispatcher _dispatcher;
    /// <summary>
    /// Created only for Headless and Service clients; when null, the logic loop answers no sign-in
    /// prompts itself.
    /// </summary>
    private readonly ConfiguratorManager? _configurator;
    /// <summary>
    /// Written by the OnReady handler on whichever thread raises it and read by the logic thread,
    /// hence volatile.
    /// </summary>
    private volatile bool _ready;

    private ClientHost(string dataFolder, int uiPort)
    {
        Directory.CreateDirectory(dataFolder);
        Log.SetFile(Path.Combine(dataFolder, "logs", "client.log"));
        Log.Info($"Starting with data folder '{dataFolder}'.");

        var settingsManager = new SettingsManager(Path.Combine(dataFolder, "settings.json"), Path.Combine(dataFolder, "scripts"));
        var secureStorage = new SecureStorage(Path.Combine(dataFolder, "storage.json"));
        var systemInformationProvider = new SystemInformationProvider(dataFolder);
        var platformTools = new PlatformTools();
        var shortcutHandler = new ShortcutHandler();
        var appConfiguration = new AppConfiguration(settingsManager, secureStorage, systemInformationProvider,
            new DeviceScriptHandler(settingsManager.ScriptsPath), new DefaultOnDemandClaimProvider(), platformTools);
        var setup = new Setup(settingsManager, Path.Combine(dataFolder, "profiles.json"));
        setup.Load();
        var clientType = settingsManager.ClientType;
        var appSettings = new AppSettings(settingsManager, setup, clientType);
        var sessionCollection = new SessionCollection(setup);
        var setupLogic = new SetupLogic(setup, sessionCollection, settingsManager, Path.Combine(dataFolder, "profile-configurations.json"));
        var logPackageHandler = new LogPackageHandler(systemInformationProvider);
        StatusProvider = new StatusProvider(setupLogic, logPackageHandler, settingsManager, secureStorage, systemInformationProvider,
            appSettings, sessionCollection);
        secureStorage.OnChanged += StatusProvider.SendStoredSettings;
        _vpnDevice = new ProxyVpnDevice(new EnvironmentProxyAutoConfig());
        var sessionLogicFactory = new SessionLogicFactory(appConfiguration, appSettings, StatusProvider, _vpnDevice, shortcutHandler,
            new PackageUpdateLogic(settingsManager, secureStorage, Path.Combine(dataFolder, "updates")), logPackageHandler);
        _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, new ClientIdleLogic(systemInformationProvider));
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;
        _dispatcher = LogicDispatcher.For(StatusProvider);

        var waitsForUi = clientType is ClientType.Desktop or ClientType.User;
        // Desktop and User clients wait for OnReady before sessions are processed; a Headless
        // client, for example, starts with _ready true and processes sessions from the first
        // cycle.
        _ready = !waitsForUi;
        if (clientType is ClientType.Headless or ClientType.Service)
        {
            // No UI answers the sign-in: the stored configuration does, for the profile of its Controller.
            _configurator = new ConfiguratorManager(Path.Combine(dataFolder, "configuration.json"), secureStorage, setupLogic, setup);
            _configurator.ReloadConfiguration();
            if (_configurator.ControllerUrl != null)
            {
                setupLogic.AddProfile(_configurator.ControllerUrl.OriginalString);
            }
        }

        StatusProvider.OnReady += () => _ready = true;
        StatusProvider.OnShutdown += Stop;
        _liveAppHandler = new LiveAppHandler(new EmpowerLiveAppFactory(StatusProvider, clientType == ClientType.Web), waitsForUi, Stop);

        _listener = new TcpListener(IPAddress.Loopback, uiPort);
        _listener.Start();
        // With uiPort 0 the system picks a free port, so LocalEndpoint is read to learn the port
        // actually bound.
        UiPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Log.Info($"Running as {clientType} client; listening for the UI on 127.0.0.1:{UiPort}.");
        // The listener thread is background and never keeps the process alive; the logic thread is
        // not, so the process lives until RunLogic returns.
        new Thread(AcceptUis) { IsBackground = true, Name = "UI listener" }.Start();
        new Thread(RunLogic) { Name = "Logic" }.Start();
    }

    public int UiPort { get; }

    public StatusProvider StatusProvider { get; }

    /// <summary>
    /// Completes once the client has signed out and stopped.
    /// </summary>
    public Task Stopped => _stopped.Task;

    /// <summary>
    /// Returns once the listener is bound and both threads run; a failure while building, such as a
    /// port in use, throws to the caller.
    /// </summary>
    public static ClientHost Start(string dataFolder, int uiPort) => new(dataFolder, uiPort);

    /// <summary>
    /// Only signals: it neither blocks nor tears down, and a second call changes nothing; await
    /// Stopped to know teardown is done.
    /// </summary>
    public void Stop() => _stopRequested.Set();

    private void AcceptUis()
    {
        // AcceptTcpClient blocks, so shutdown ends this loop mostly through _listener.Stop making
        // the pending accept throw into the catch.
        while (!_stopRequested.IsSet)
        {
            try
            {
                var client = _listener.AcceptTcpClient();
                _liveAppHandler.CreateLiveApp(new StreamCommunication(client.GetStream()));
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Answers each sign-in form and each renewal prompt that waits, and has no error, from the
    /// stored configuration: its password, or its certificate; a form it can't answer shows why.
    /// </summary>
    private void AnswerLoginActions(ConfiguratorManager configurator)
    {
        // Forms being processed or carrying an error are skipped, so a failed form is tried once
        // instead of every 200 ms.
        foreach (var action in StatusProvider.GetPendingConsumerActions().OfType<LoginAction>().Where(action => !action.Processing && !action.ErrorMessage.HasError()))
        {
            // A certificate form first gets the thumbprint of the configured certificate, null
            // when none matches, before PlapResponse answers it.
            try
            {
                (action as CertificateLoginAction)?.SetCertificateThumbprint(configurator.GetAuthenticationCert()?.Id);
                action.PlapResponse(configurator);
            }
            catch (Exception e) when (e is ProviderNotSupportedException or OnboardingProviderNotSupportedException)
            {
                Log.Error($"The stored configuration can't sign in: {e.Message}");
                // The message recorded on the action makes the filter above skip this form in
                // later cycles.
                action.ErrorMessage = new ErrorMessage(e.Message);
            }
        }

        foreach (var renewal in StatusProvider.GetPendingConsumerActions().OfType<RenewUserAction>()
                     .Where(action => action.State == ActionState.Waiting && !action.ErrorMessage.HasError()))
        {
            // A credentials renewal gets the stored password, null if none is stored; only
            // credentials and certificate renewals are submitted, others keep waiting.
            if (renewal is RenewCredentialsAction credentials)
            {
                credentials.Password = configurator.GetCredentials()?.Password;
            }

            if (renewal is RenewCredentialsAction or RenewCertificateAction)
            {
                renewal.Submit();
            }
        }
    }

    private void RunLogic()
    {
        _dispatcher.Attach();
        // Wait returns true at once after Stop and false after 200 ms otherwise; each false result
        // runs one cycle.
        while (!_stopRequested.Wait(LoopIntervalMilliseconds))
        {
            try
            {
                _dispatcher.RunPending();
                if (_ready)
                {
                    _sessionCollectionLogic.Process(Time.GetTimeInSecondsSinceStart());
                }

                if (_configurator != null)
                {
                    AnswerLoginActions(_configurator);
                }
            }
            catch (Exception e)
            {
                // A failure ends only this cycle; the loop goes on and tries again 200 ms later.
                Log.Error($"Logic cycle failed: {e}");
            }
        }

        Log.Info("Shutting down.");
        // Stopping the listener first ends the accept thread and refuses new UIs; live apps,
        // dispatcher, sessions and the VPN device follow, and Stopped completes last.
        _listener.Stop();
        _liveAppHandler.Dispose(true);
        _dispatcher.Detach();
        _sessionCollectionLogic.Dispose();
        _vpnDevice.Logout();
        Log.Info("Stopped.");
        _stopped.SetResult();
    }
}

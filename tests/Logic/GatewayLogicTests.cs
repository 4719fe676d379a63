/*
 * Drives GatewayLogic through its login and token-update requests without a network. The test
 * class itself acts as the channel factory, the control channel client and the device-claims
 * consumer, so each request the gateway begins is recorded in _requests with a handler that stays
 * pending until a test sets its Answer. Time only moves through Process, which lets the tests
 * decide exactly when each answer arrives and when retry delays have passed.
 */
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Tests.Logic;

public class GatewayLogicTests : IControlChannelFactory, IControlChannelClient, IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// ResultCollected turns true once Answer is set. GetResult calls Answer, so an Answer that
    /// throws raises its exception inside the gateway's processing.
    /// </summary>
    private class Request : IControlChannelRequestHandler
    {
        public Func<bool>? Answer { get; set; }
        public bool ResultCollected() => Answer != null;
        public bool GetResult() => Answer!();
    }

    private readonly List<(string Request, string? ClaimsTokenId, Request Handler)> _requests = [];
    private readonly TokenProvider _tokens = new();
    private readonly GatewayLogic _gateway;
    /// <summary>
    /// The clock starts at 100 and advances only through Process, so the retry timers see simulated
    /// seconds only.
    /// </summary>
    private Time _now = new(100);

    public GatewayLogicTests()
    {
        _tokens.ClaimsToken = ClaimsToken("c1");
        _tokens.AuthorizationData = new AuthorizationData
        {
            Tokens = [new EntitlementToken("e1", new EntitlementTokenInfo { TokenId = "e1", ExpirationTime = DateTime.Now.AddHours(1) }, new SiteInfo { Name = "Lab" }, new SiteEntitlements())]
        };
        _gateway = new GatewayLogic("Lab", "gateway-1", "test", this, _tokens, this,
            new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive), new RetryTimerIncreasing(3, 10, RetryTimer.Behavior.Inactive));
    }

    private static ClaimsToken ClaimsToken(string id) => new(id, new ClaimsTokenInfo { TokenId = id, ExpirationTime = DateTime.Now.AddHours(1) });

    private void Process(double seconds = 0.1)
    {
        _now += seconds;
        _gateway.Process(_now);
    }

    private IEnumerable<string> Sent() => _requests.Select(r => $"{r.Request}:{r.ClaimsTokenId}");

    [Fact]
    public void ATokenArrivingDuringTheLoginIsSentRightAfterIt()
    {
        // The login with c1 goes out first. Token c2 arrives while that login is still unanswered.
        // After the login succeeds, the next Process sends update-tokens with c2, and answering
        // that request leaves NeedsUpdate false.
        Process();
        _tokens.ClaimsToken = ClaimsToken("c2");
        _requests[0].Handler.Answer = () => true;
        Process();
        _requests[1].Handler.Answer = () => true;
        Process();

        Assert.Equal(["login:c1", "update-tokens:c2"], Sent());
        Assert.True(_gateway.IsConnected);
        Assert.False(_gateway.NeedsUpdate);
    }

    [Fact]
    public void AChannelUpBeforeTheClaimsTokenLogsInOnceTheTokenArrives()
    {
        // Even though the channel is Connected, no login is sent while the claims token is null.
        _tokens.ClaimsToken = null;
        Process();
        Assert.Empty(_requests);
        Assert.False(_gateway.IsConnected);

        _tokens.ClaimsToken = ClaimsToken("c2");
        Process();

        Assert.Equal(["login:c2"], Sent());
    }

    [Fact]
    public void ARejectedClaimsTokenIsRenewedBeforeTheNextLogin()
    {
        Process();
        // The handler throws NewClaimsTokenRequiredException naming c1. The provider then reports
        // the claims token as Expired, and no second login appears until c2 is supplied.
        _requests[0].Handler.Answer = () => throw new NewClaimsTokenRequiredException("expired", new Exception(), "c1");
        Process();
        Process(5);
        Assert.Equal(TokenValidity.Expired, _tokens.ClaimsTokenValidity);

        _tokens.ClaimsToken = ClaimsToken("c2");
        Process(5);

        Assert.Equal(["login:c1", "login:c2"], Sent());
    }

    [Fact]
    public void AFailedLoginIsTriedAgainOnlyAfterTheDelay()
    {
        // The login goes out at 100.1 and fails at 100.2. At 100.7 nothing is resent, and by 101.7
        // the retry delay has passed and a second login with c1 is sent.
        Process();
        _requests[0].Handler.Answer = () => false;
        Process();
        Process(0.5);
        Assert.Single(_requests);
        Assert.False(_gateway.IsConnected);

        Process(1);
        Assert.Equal(["login:c1", "login:c1"], Sent());
    }

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic) => this;

    public void CleanUp()
    {
    }

    /// <summary>
    /// The channel always reports Connected, so the gateway can log in on its first Process once it
    /// holds a claims token.
    /// </summary>
    public Connection Connection => Connection.Connected;

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
        Begin("login", claimsToken);

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
        Begin("update-tokens", claimsToken);

    public IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames) => Begin("unreachable-sites", null);

    private Request Begin(string request, ClaimsToken? claimsToken)
    {
        var handler = new Request();
        // The claims token's Info.TokenId is recorded, not its raw string, so Sent renders entries
        // such as "login:c1". Requests without a token render as "unreachable-sites:".
        _requests.Add((request, claimsToken?.Info.TokenId, handler));
        return handler;
    }

    public DeviceClaimsToken DeviceClaimsToken { get; } = new();

    public event DeviceClaimsUpdated DeviceClaimsUpdated;

    public void Dispose()
    {
    }
}

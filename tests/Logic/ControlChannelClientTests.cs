/*
 * Checks how ControlChannelClient turns a Gateway's answers to a login into exceptions. Each test
 * joins the client's JsonRpc to a fake Gateway over an in-memory duplex stream pair and starts a
 * login with dummy tokens. It then waits until the result is collected and records what reading
 * the result throws. An error code maps to a specific exception, while a result of the wrong type,
 * no answer or a lost connection becomes an IOException.
 */
using Nerdbank.Streams;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Tokens;
using StreamJsonRpc;

namespace Shared.Client.Tests.Logic;

public class ControlChannelClientTests
{
    /// <summary>
    /// A Gateway that refuses every request with the error code it is given.
    /// </summary>
    private class RefusingGateway(int code)
    {
        /// <summary>
        /// LocalRpcException sends a JSON-RPC error with this code back to the client.
        /// </summary>
        [JsonRpcMethod("login", UseSingleObjectParameterDeserialization = true)]
        public bool Login(object tokens) => throw new LocalRpcException("refused") { ErrorCode = code };
    }

    /// <summary>
    /// A Gateway that answers a login with a result of another type.
    /// </summary>
    private class MisansweringGateway
    {
        /// <summary>
        /// The string answer is of another type than the login result the client reads.
        /// </summary>
        [JsonRpcMethod("login", UseSingleObjectParameterDeserialization = true)]
        public string Login(object tokens) => "yes";
    }

    private static Exception? LoginRefusedWith(int code) => LoginAnsweredBy(new RefusingGateway(code));

    /// <summary>
    /// What the login's result throws; a null gateway reads nothing and never answers.
    /// </summary>
    private static Exception? LoginAnsweredBy(object? gatewayTarget, int waitSeconds = 10)
    {
        // Two ends of one in-memory stream, one for the Gateway and one for the client.
        var (gatewayStream, clientStream) = FullDuplexStream.CreatePair();
        // With no target nothing reads the Gateway's end, so the login is never answered.
        using var gateway = gatewayTarget == null ? null : JsonRpc.Attach(gatewayStream, gatewayTarget);
        var rpc = new JsonRpc(clientStream);
        rpc.StartListening();
        using var client = new ControlChannelClient(rpc, 4, "test");
        // These token ids are what the token-related exceptions report back.
        var claims = new ClaimsToken("claims", new ClaimsTokenInfo { TokenId = "claims-id" });
        var entitlement = new EntitlementToken("entitlement", new EntitlementTokenInfo { TokenId = "entitlement-id" }, new SiteInfo(), new SiteEntitlements());

        var request = client.BeginLogin(claims, new DeviceClaimsToken(), entitlement);
        // Waits up to waitSeconds for the client to have the result.
        Assert.True(SpinWait.SpinUntil(request.ResultCollected, TimeSpan.FromSeconds(waitSeconds)));
        // Keeps the Gateway's end of the pair reachable until the result is collected, which
        // matters when no gateway is attached to hold it.
        GC.KeepAlive(gatewayStream);
        // Record.Exception returns null if reading the result throws nothing.
        return Record.Exception(() => request.GetResult());
    }

    [Fact]
    public void EachGatewayErrorCodeBecomesTheExceptionThatAsksForItsRemedy()
    {
        Assert.IsType<SessionNotFoundException>(LoginRefusedWith(0));
        Assert.IsType<OperationFailedException>(LoginRefusedWith(1));
        // Codes 3 and 5 report the claims token's id, and codes 4, 6 and 7 below report the
        // entitlement token's id.
        Assert.Equal("claims-id", Assert.IsType<ClaimsTokenInvalidException>(LoginRefusedWith(3)).TokenId);
        Assert.Equal("claims-id", Assert.IsType<NewClaimsTokenRequiredException>(LoginRefusedWith(5)).TokenId);
        Assert.IsType<NewClaimsTokenRequiredException>(LoginRefusedWith(8));
        foreach (var code in new[] { 4, 6, 7 })
        {
            Assert.Equal("entitlement-id", Assert.IsType<NewEntitlementTokenRequiredException>(LoginRefusedWith(code)).TokenId);
        }

        Assert.IsType<InvalidDeviceClaimsException>(LoginRefusedWith(9));
    }

    [Fact]
    public void AnAnswerThatIsNotTheResultIsAnIoFailure()
    {
        Assert.IsType<IOException>(LoginAnsweredBy(new MisansweringGateway()));
    }

    [Fact]
    public void ALoginTheGatewayNeverAnswersTimesOutAsAnIoFailure()
    {
        // The wait is raised to 40 seconds so the client's own time-out for an unanswered login
        // can happen first.
        Assert.IsType<IOException>(LoginAnsweredBy(null, 40));
    }

    [Fact]
    public void ALostConnectionIsAnIoFailureAndDisconnectsTheClient()
    {
        var (gatewayStream, clientStream) = FullDuplexStream.CreatePair();
        var rpc = new JsonRpc(clientStream);
        rpc.StartListening();
        using var client = new ControlChannelClient(rpc, 4, "test");

        // A request is started, and then the Gateway's end is closed under it.
        var request = client.SendUnreachableSites(["Office"]);
        gatewayStream.Dispose();

        // The failed request and the disconnected state both have to appear within ten seconds.
        Assert.True(SpinWait.SpinUntil(() => request.ResultCollected() && client.Connection == Connection.Disconnected, TimeSpan.FromSeconds(10)));
        Assert.IsType<IOException>(Record.Exception(() => request.GetResult()));
    }
}

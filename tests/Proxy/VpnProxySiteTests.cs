/*
 * Feeds hand-built control packets to VpnProxySite.HandleControlPacket and collects what the
 * device raises through OnControlChannelMessageReceived as "site:json". The tests cover plain and
 * packed JSON-RPC messages, fragments joined into one message, and packets whose length does not
 * match their header.
 */
using System.Text;
using System.Text.Json.Nodes;
using Shared.Proxy;
using Shared.Ssl;
using Shared.Vpn;

namespace Shared.Client.Tests.Proxy;

public class VpnProxySiteTests
{
    private const byte Ctrl = 250, JsonRpc = 7, Fragment = 8;

    private readonly List<string> _received = [];
    private readonly VpnProxySite _site;

    public VpnProxySiteTests()
    {
        var device = new ProxyVpnDevice(new NullProxyAutoConfig(), "localhost", 0, 0, 1);
        device.OnControlChannelMessageReceived += (site, message) => _received.Add($"{site}:{message.ToJsonString()}");
        _site = new VpnProxySite(new VpnSite { Name = "Lab", Gateways = [new VpnGateway { Id = "gateway-1" }] }, device);
    }

    /// <summary>
    /// A packet is the Ctrl byte, a subtype, the payload length as two big-endian bytes, then the
    /// payload. A 300-byte payload, for example, gets the length bytes 1 and 44.
    /// </summary>
    private static byte[] Packet(byte subtype, byte[] payload) => [Ctrl, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];

    private void Handle(byte[] packet) => _site.HandleControlPacket(packet, packet.Length, true);

    [Fact]
    public void JsonRpcMessagesArriveUncompressedOrCompressed()
    {
        var text = "{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{\"message\":\"" + new string('x', 300) + "\"}}";
        var bytes = Encoding.UTF8.GetBytes(text);
        var packed = new byte[bytes.Length];
        // The output buffer is as large as the input, and the returned length is the number of
        // packed bytes written.
        var length = SslWrapper.shim_pack(2, bytes, bytes.Length, packed, 0, packed.Length);

        // The first payload byte names the encoding: 0 for plain UTF-8 bytes, and the value passed
        // to shim_pack for the packed form. Both packets must yield the same JSON.
        Handle(Packet(JsonRpc, [0, .. bytes]));
        Handle(Packet(JsonRpc, [2, .. packed.AsSpan(0, length)]));

        Assert.Equal(2, _received.Count);
        Assert.All(_received, message => Assert.Equal("Lab:" + JsonNode.Parse(text)!.ToJsonString(), message));
    }

    [Fact]
    public void FragmentsAreJoinedIntoOneMessage()
    {
        var text = "{\"jsonrpc\":\"2.0\",\"method\":\"app-update\",\"params\":{\"apps\":{}},\"pad\":\"" + new string('y', 100) + "\"}";
        var bytes = Encoding.UTF8.GetBytes(text);
        var parts = new[] { bytes[..50], bytes[50..] };
        var remaining = bytes.Length;
        foreach (var part in parts)
        {
            remaining -= part.Length;
            // Each fragment carries the inner subtype JsonRpc, three zero bytes, and then the
            // count of message bytes still to come after this part as two big-endian bytes. The
            // last part carries 0.
            Handle(Packet(Fragment, [JsonRpc, 0, 0, 0, (byte)(remaining >> 8), (byte)remaining, .. part]));
        }

        Assert.Equal("Lab:" + JsonNode.Parse(text)!.ToJsonString(), Assert.Single(_received));
    }

    [Fact]
    public void APacketWhoseLengthDoesNotMatchItsHeaderIsDropped()
    {
        var packet = Packet(JsonRpc, [0, .. "{\"jsonrpc\":\"2.0\"}"u8.ToArray()]);
        // Raising the low length byte makes the header claim one byte more than the packet holds.
        packet[3]++;

        Handle(packet);
        // A payload holding only the encoding byte yields no message either.
        Handle(Packet(JsonRpc, [0]));

        Assert.Empty(_received);
    }
}

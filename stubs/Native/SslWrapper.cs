// Stand-in for the native TLS/DTLS tunnel library that VpnProxySite calls. A tunnel here is a
// plain TCP connection to the gateway: no TLS, DTLS or SPA. Bytes read from a tunnel are cut
// into control packets by their 4-byte header and handed to the control callback the proxy
// stand-in registered for the tunnel; packets that arrive before that wait for it.
using System.IO.Compression;
using System.Net.Sockets;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    private class Tunnel(uint id, TcpClient client)
    {
        public readonly uint Id = id;
        public readonly TcpClient Client = client;
        public readonly Queue<byte[]> Waiting = new();
        public Action<byte[]>? OnPacket;
        public System.Action? OnClose;
        public bool Closed;
    }

    private static readonly Dictionary<uint, Tunnel> Tunnels = [];
    private static uint _lastId;

    public static void shim_log_device(string message) => Log.Info($"[tunnel] {message}");

    public static uint shim_connect(string siteName, string host, string ip, int port, int connectTimeoutSeconds, bool reconnect,
        bool dtls, string p12, string ca, string? spaMode, string? spaName, string? spaKey, string? proxy, string clientVersion,
        out VpnDriverError driverError)
    {
        driverError = default;
        var client = new TcpClient();
        try
        {
            if (!client.ConnectAsync(string.IsNullOrEmpty(ip) ? host : ip, port).Wait(TimeSpan.FromSeconds(connectTimeoutSeconds)))
            {
                throw new IOException("connect timed out");
            }
        }
        catch (Exception e)
        {
            client.Dispose();
            driverError.VpnErrorCode = VpnErrorCode.ConnectionFailed;
            driverError.Message = e.GetBaseException().Message;
            return 0;
        }

        Tunnel tunnel;
        lock (Tunnels)
        {
            tunnel = new Tunnel(++_lastId, client);
            Tunnels[tunnel.Id] = tunnel;
        }

        new Thread(() => ReadPackets(tunnel)) { IsBackground = true, Name = $"tunnel {siteName}" }.Start();
        return tunnel.Id;
    }

    public static void shim_disconnect(uint tunnel)
    {
        Tunnel? closing;
        lock (Tunnels)
        {
            Tunnels.Remove(tunnel, out closing);
        }

        if (closing != null)
        {
            closing.OnClose = null;
            closing.Client.Dispose();
        }
    }

    public static int shim_write(uint tunnel, byte[] buffer, int length, int flags)
    {
        Tunnel? target;
        lock (Tunnels)
        {
            target = Tunnels.GetValueOrDefault(tunnel);
        }

        try
        {
            target?.Client.GetStream().Write(buffer, 0, length);
            return target == null ? -1 : length;
        }
        catch (Exception e)
        {
            Log.Debug($"[tunnel] write to tunnel {tunnel} failed: {e.Message}");
            return -1;
        }
    }

    /// <summary>
    /// zlib-compresses src into dst from dstOffset; 0 when it does not fit.
    /// </summary>
    public static int shim_pack(byte compression, byte[] src, int srcLength, byte[] dst, int dstOffset, int dstMaxLength)
    {
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
        {
            zlib.Write(src, 0, srcLength);
        }

        if (packed.Length > dstMaxLength)
        {
            return 0;
        }

        packed.Position = 0;
        return packed.Read(dst, dstOffset, (int)packed.Length);
    }

    /// <summary>
    /// Expands zlib data into dst; -1 for data that is not zlib or does not fit.
    /// </summary>
    public static int shim_unpack(byte compression, byte[] src, int srcOffset, int srcLength, byte[] dst, int dstMaxLength)
    {
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLength), CompressionMode.Decompress);
            var total = 0;
            int read;
            while ((read = zlib.Read(dst, total, dstMaxLength - total)) > 0)
            {
                total += read;
            }

            return zlib.ReadByte() == -1 ? total : -1;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Hands the tunnel's control packets to onPacket, and its end to onClose; null stops both.
    /// </summary>
    internal static void Attach(uint tunnel, Action<byte[]>? onPacket, System.Action? onClose)
    {
        Tunnel? target;
        lock (Tunnels)
        {
            target = Tunnels.GetValueOrDefault(tunnel);
        }

        if (target == null)
        {
            return;
        }

        var closed = false;
        lock (target)
        {
            target.OnPacket = onPacket;
            target.OnClose = onClose;
            while (onPacket != null && target.Waiting.TryDequeue(out var packet))
            {
                onPacket(packet);
            }

            closed = target.Closed;
        }

        if (closed && onClose != null)
        {
            // Like the native library's event loop, report the end after the caller has
            // finished registering the tunnel.
            Task.Delay(500).ContinueWith(_ => onClose());
        }
    }

    private static void ReadPackets(Tunnel tunnel)
    {
        try
        {
            var stream = tunnel.Client.GetStream();
            var header = new byte[4];
            while (true)
            {
                stream.ReadExactly(header);
                var packet = new byte[4 + header[2] * 256 + header[3]];
                header.CopyTo(packet, 0);
                stream.ReadExactly(packet, 4, packet.Length - 4);
                lock (tunnel)
                {
                    if (tunnel.OnPacket != null)
                    {
                        tunnel.OnPacket(packet);
                    }
                    else
                    {
                        tunnel.Waiting.Enqueue(packet);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException or InvalidOperationException)
        {
            System.Action? onClose;
            lock (tunnel)
            {
                tunnel.Closed = true;
                onClose = tunnel.OnClose;
            }

            onClose?.Invoke();
        }
    }
}

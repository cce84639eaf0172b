using System.Buffers.Binary;
using System.Text;
using VpnManager.Abstracts.Entities;
using VpnManager.AmneziaWG.Core;
using VpnManager.AmneziaWG.Core.Exceptions;
using VpnManager.AmneziaWG.Core.Tunnel;
using VpnManager.WireGuard.Infrastructure;
using Xunit;

namespace beltetro.ellaLin.Tests.AmneziaWg;

public class AmneziaWgClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("awg").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ArgsCheck_LeavesOrdinaryStartsToTheApp()
    {
        Assert.False(AmneziaWgClient.ArgsCheck([]));
        Assert.False(AmneziaWgClient.ArgsCheck(["--watch"]));
    }

    [Fact]
    public void ReadPeerEndpoints_TakesPeerHostsOfAnAwgConfig()
    {
        var path = Path.Combine(_dir, "beltetro.ellaLin.conf");
        File.WriteAllText(path, """
            [Interface]
            PrivateKey = aGVsbG8=
            Address = 10.8.0.2/32
            DNS = 1.1.1.1
            Jc = 4
            Jmin = 40
            Jmax = 70
            S1 = 15
            S2 = 92
            H1 = 1234567891
            H2 = 1234567892
            H3 = 1234567893
            H4 = 1234567894

            [Peer]
            PublicKey = d29ybGQ=
            AllowedIPs = 0.0.0.0/1, 128.0.0.0/1
            Endpoint = 127.0.0.1:51820

            [Peer]
            endpoint = 127.0.0.2:443
            """);

        var endpoints = new AmneziaWgClient("beltetro.ellaLin").ReadPeerEndpoints(path);

        Assert.Equal(["127.0.0.1", "127.0.0.2"], endpoints.Order());
    }

    [Fact]
    public void Connect_WithoutTunnelDll_ThrowsAndStaysDisconnected()
    {
        var client = new AmneziaWgClient("beltetro.ellaLin");
        var config = new WireGuardConfig(Path.Combine(_dir, "beltetro.ellaLin.conf"), "10.8.0.2", VpnProtocol.AmneziaWG, _dir);
        File.WriteAllText(Path.Combine(_dir, "wintun.dll"), "");

        Assert.Throws<MissingDllsException>(() => client.Connect(config, CancellationToken.None));
        Assert.Equal(VpnState.Disconnected, client.State);
    }

    [Fact]
    public void Ringlogger_FollowsTheServiceLogFromTheCursor_AndSkipsOverwrittenLines()
    {
        var path = Path.Combine(_dir, "log.bin");
        var cursor = Ringlogger.CursorAll;
        var log = new Ringlogger(path);
        Assert.Empty(log.FollowFromCursor(ref cursor));

        WriteLog(path, 1, "[TUN] [beltetro.ellaLin] Startup complete");
        var all = log.FollowFromCursor(ref cursor);
        Assert.EndsWith(": [TUN] [beltetro.ellaLin] Startup complete", Assert.Single(all));
        Assert.Equal(1u, cursor);

        WriteLog(path, 3, "peer(x) - Received handshake response");
        Assert.Equal(2, log.FollowFromCursor(ref cursor).Count);
        Assert.Empty(log.FollowFromCursor(ref cursor));

        WriteLog(path, Ringlogger.MaxLines + 10, "peer(x) - Retrying handshake");
        Assert.Equal(Ringlogger.MaxLines, log.FollowFromCursor(ref cursor).Count);
    }

    // Writes the ring log as tunnel.dll does, with lines count-1 ... written so far.
    private static void WriteLog(string path, int count, string text)
    {
        const int slotSize = 8 + Ringlogger.LineLength;
        var bytes = File.Exists(path) ? File.ReadAllBytes(path) : new byte[8 + Ringlogger.MaxLines * slotSize];
        uint written = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Ringlogger.Magic);
        for (uint i = written; i < count; i++)
        {
            var slot = bytes.AsSpan(8 + (int)(i % Ringlogger.MaxLines) * slotSize, slotSize);
            slot.Clear();
            BinaryPrimitives.WriteInt64LittleEndian(slot, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000);
            Encoding.UTF8.GetBytes(text, slot[8..]);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)count);
        File.WriteAllBytes(path, bytes);
    }
}

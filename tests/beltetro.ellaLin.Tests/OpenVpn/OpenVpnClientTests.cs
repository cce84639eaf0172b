using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.OpenVPN.Core;
using VpnManager.OpenVPN.Infrastructure;
using Xunit;

namespace beltetro.ellaLin.Tests.OpenVpn;

/// <summary>
/// The OpenVPN client as VpnService drives it, through the client manager. The test plays
/// openvpn.exe's management interface on 127.0.0.1; a small script stands in for openvpn.exe.
/// </summary>
public class OpenVpnClientTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Session_follows_the_management_interface()
    {
        string folder = NewFolder();
        string exe = Path.Combine(folder, "openvpn.exe");
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$0.args\"\nwhile [ ! -e \"$0.stop\" ]; do sleep 0.1; done\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        OpenVpnConfig config = WriteConfig(folder, "client\ndev tun\nwindows-driver wintun\n");

        var manager = new VpnClientManager();
        var client = new OpenVpnClient(folder, "App");
        client.BytesStatsInterval = 2000;
        manager.RegisterClient(VpnProtocol.OpenVPN, client);
        var states = new BlockingCollection<(object?, VpnState)>();
        var bytes = new BlockingCollection<BytesResponseEventArgs>();
        manager.VpnStateChanged += (sender, state) => states.Add((sender, state));
        manager.VpnBytesReceived += (_, e) => bytes.Add(e);

        manager.GetClient<OpenVpnConfig>(VpnProtocol.OpenVPN)!.Connect(config, CancellationToken.None);
        Assert.Equal((VpnProtocol.OpenVPN, VpnState.Connecting), Take(states));
        Assert.Equal(new[] { "client", "dev tun", "windows-driver tap-windows6", "dev-node \"App\"" },
            File.ReadAllLines(config.ConfigFiles.ConfigPath));

        var listener = new TcpListener(config.ManagementEndpoint);
        listener.Start();
        try
        {
            var (tcp, reader, writer) = await AcceptAsync(listener);
            Assert.Equal("bytecount 2", await reader.ReadLineAsync().WaitAsync(Timeout));
            Assert.Equal("state on", await reader.ReadLineAsync().WaitAsync(Timeout));
            writer.WriteLine(">INFO:OpenVPN Management Interface Version 5");
            writer.WriteLine(">STATE:1700000000,CONNECTED,SUCCESS,10.8.0.2,,,,");
            Assert.Equal((VpnProtocol.OpenVPN, VpnState.Connected), Take(states));
            writer.WriteLine(">BYTECOUNT:1024,2048");
            BytesResponseEventArgs counts = Take(bytes);
            Assert.Equal((1024L, 2048L), (counts.Received, counts.Sent));

            client.RequestState();
            Assert.Equal("state", await reader.ReadLineAsync().WaitAsync(Timeout));
            writer.WriteLine("1700000001,RECONNECTING,ping-restart,,,,,");
            writer.WriteLine("END");
            Assert.Equal((VpnProtocol.OpenVPN, VpnState.Connecting), Take(states));

            // The connection drops while openvpn.exe runs: the client connects again and turns
            // the notifications back on.
            tcp.Dispose();
            (tcp, reader, writer) = await AcceptAsync(listener);
            Assert.Equal("bytecount 2", await reader.ReadLineAsync().WaitAsync(Timeout));
            Assert.Equal("state on", await reader.ReadLineAsync().WaitAsync(Timeout));
            writer.WriteLine(">STATE:1700000002,CONNECTED,SUCCESS,10.8.0.2,,,,");
            Assert.Equal((VpnProtocol.OpenVPN, VpnState.Connected), Take(states));

            client.Disconnect();
            Assert.Equal((VpnProtocol.OpenVPN, VpnState.Disconnecting), Take(states));
            Assert.Equal("signal SIGTERM", await reader.ReadLineAsync().WaitAsync(Timeout));
            writer.WriteLine(">STATE:1700000003,EXITING,SIGTERM,,,,,");
            File.WriteAllText(exe + ".stop", "");
            Assert.Equal((VpnProtocol.OpenVPN, VpnState.Disconnected), Take(states));

            string arguments = File.ReadAllText(exe + ".args");
            Assert.Contains("--config " + config.ConfigFiles.ConfigPath, arguments);
            Assert.Contains($"--management 127.0.0.1 {config.ManagementEndpoint.Port}", arguments);
            tcp.Dispose();
        }
        finally
        {
            listener.Stop();
            client.Dispose();
        }
    }

    [Fact]
    public void Failed_connect_raises_the_error_and_ends_disconnected()
    {
        string folder = NewFolder();
        OpenVpnConfig config = WriteConfig(folder, "client\ndev tap\nroute-method exe\n");

        var busy = new TcpListener(config.ManagementEndpoint);
        busy.Start();
        try
        {
            Assert.Equal((OpenVpnClientError.ManagementPortUnavailable, null), Fail(new OpenVpnClient(folder, "App"), config));
        }
        finally
        {
            busy.Stop();
        }

        var missingFile = new OpenVpnConfig(new OpenVpnConfig.OpenVpnConfigFiles(Path.Combine(folder, "none.ovpn"), "", "", ""));
        Assert.Equal((OpenVpnClientError.ConfigPreparationFailed, null), Fail(new OpenVpnClient(folder, "App"), missingFile));

        var client = new OpenVpnClient(folder, "App") { PersistentAdapterName = "no such adapter" };
        Assert.Equal((OpenVpnClientError.AdapterNotFound, null), Fail(client, config));
        Assert.Equal(3, File.ReadAllLines(config.ConfigFiles.ConfigPath).Length);

        // An adapter that exists: the config is rewritten for WinTUN, then openvpn.exe is missing.
        string adapter = NetworkInterface.GetAllNetworkInterfaces()[0].Name;
        client = new OpenVpnClient(folder, "App") { PersistentAdapterName = adapter };
        var (error, exception) = Fail(client, config);
        Assert.Equal(OpenVpnClientError.ProcessStartFailed, error);
        Assert.Equal(typeof(Win32Exception), exception);
        Assert.Equal(new[] { "client", "dev tun", "route-method ipapi", "windows-driver wintun", $"dev-node \"{adapter}\"" },
            File.ReadAllLines(config.ConfigFiles.ConfigPath));
    }

    private static (OpenVpnClientError?, Type?) Fail(OpenVpnClient client, OpenVpnConfig config)
    {
        OpenVpnClientErrorEventArgs? raised = null;
        client.ErrorOccurred += (_, e) => raised = e;
        Exception? thrown = Record.Exception(() => client.Connect(config, CancellationToken.None));
        Assert.Same(raised, client.LastError);
        Assert.Equal(VpnState.Disconnected, client.State);
        return (raised?.Error, thrown?.GetType());
    }

    private static T Take<T>(BlockingCollection<T> items)
    {
        Assert.True(items.TryTake(out T? item, Timeout), "nothing reported in time");
        return item!;
    }

    private static async Task<(TcpClient, StreamReader, StreamWriter)> AcceptAsync(TcpListener listener)
    {
        TcpClient tcp = await listener.AcceptTcpClientAsync().WaitAsync(Timeout);
        var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        return (tcp, new StreamReader(tcp.GetStream()), writer);
    }

    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "ovpn-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static OpenVpnConfig WriteConfig(string folder, string text)
    {
        string path = Path.Combine(folder, "client.ovpn");
        File.WriteAllText(path, text);
        return new OpenVpnConfig(new OpenVpnConfig.OpenVpnConfigFiles(path, "c.crt", "ca.crt", "c.key"));
    }
}

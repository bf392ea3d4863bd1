using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using KolaBrowserWin.Services;
using Xunit;
using static KolaBrowserWin.Services.TunnelManager;

namespace KolaBrowserWin.Tests;

[Collection("Sıralı")]
public sealed class TunnelTests : IDisposable
{
    private readonly SshServer _ssh = new();
    private readonly HttpToSocksBridge _bridge = new();
    private readonly TunnelManager _tunnel;
    private readonly BlockingCollection<State> _states = new();

    public TunnelTests()
    {
        TestEnv.NewDataHome();
        _tunnel = new TunnelManager(new LicenseManager());
        _tunnel.StateChanged += (state, _) => _states.Add(state);
    }

    public void Dispose()
    {
        _tunnel.Stop();
        _bridge.Stop();
        _ssh.Dispose();
    }

    /// <summary>Beklenen duruma kadar gelen durumları döndürür.</summary>
    private List<State> WaitFor(State wanted)
    {
        var seen = new List<State>();
        do
        {
            Assert.True(_states.TryTake(out var state, TimeSpan.FromSeconds(30)), "Gelmeyen durum: " + wanted);
            seen.Add(state);
        } while (seen[^1] != wanted);
        return seen;
    }

    /// <summary>
    /// Her isteğe, aldığı istek satırını gövde olarak döndüren küçük bir HTTP sunucusu;
    /// istek "Connection: close" demedikçe bağlantıyı açık tutar (keep-alive).
    /// </summary>
    private static int StartEchoServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await listener.AcceptTcpClientAsync();
                var s = c.GetStream();
                var buf = new byte[4096];
                for (var close = false; !close;)
                {
                    var head = "";
                    int n;
                    while (!head.Contains("\r\n\r\n") && (n = await s.ReadAsync(buf)) > 0) head += Encoding.ASCII.GetString(buf, 0, n);
                    if (!head.Contains("\r\n\r\n")) break;
                    close = head.Contains("Connection: close", StringComparison.OrdinalIgnoreCase);
                    var body = head.Split("\r\n")[0];
                    await s.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\n{(close ? "Connection: close\r\n" : "")}\r\n{body}"));
                }
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public void BrowsingGoesThroughBridgeAndTunnelAndStartRestarts()
    {
        TestEnv.WriteDevice(_ssh.Port, _ssh.Key("user_key"));
        _bridge.Start();
        _tunnel.Start();
        Assert.Equal([State.Connecting, State.Connected], WaitFor(State.Connected));
        _tunnel.Start();
        Assert.Equal([State.Connecting, State.Connected], WaitFor(State.Connected));

        var web = StartEchoServer();
        var get = TestEnv.Proxy($"GET http://127.0.0.1:{web}/sayfa?q=1 HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 OK", get);
        Assert.EndsWith("GET /sayfa?q=1 HTTP/1.1", get);

        var connect = TestEnv.Proxy($"CONNECT 127.0.0.1:{web} HTTP/1.1\r\n\r\nGET /gizli HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 Connection Established\r\n\r\nHTTP/1.1 200 OK", connect);
        Assert.EndsWith("GET /gizli HTTP/1.1", connect);

        // Tarayıcı gibi köprüye açık tuttuğu bağlantıyı yeniden kullanan bir istemci:
        // ikinci sunucuya giden istek birinci sunucuya akmamalı.
        var other = StartEchoServer();
        using var browser = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:8888") });
        Assert.Equal("GET /bir HTTP/1.1", browser.GetStringAsync($"http://127.0.0.1:{web}/bir").Result);
        Assert.Equal("GET /iki HTTP/1.1", browser.GetStringAsync($"http://127.0.0.1:{other}/iki").Result);
    }

    [Fact]
    public void MissingRecordOrRefusedKeyIsAuthErrorWithoutRetry()
    {
        _tunnel.Start();
        Assert.Equal([State.Connecting, State.AuthError], WaitFor(State.AuthError));

        TestEnv.WriteDevice(_ssh.Port, _ssh.Key("host_key"));
        _tunnel.Start();
        Assert.Equal([State.Connecting, State.AuthError], WaitFor(State.AuthError));
        Thread.Sleep(1000);
        Assert.Empty(_states);
    }

    [Fact]
    public void DroppedConnectionIsRetriedUntilServerIsBack()
    {
        TestEnv.WriteDevice(_ssh.Port, _ssh.Key("user_key"));
        _tunnel.Start();
        WaitFor(State.Connected);
        _ssh.Kill();
        Assert.Equal([State.Retrying], WaitFor(State.Retrying));
        _ssh.Start();
        Assert.DoesNotContain(State.AuthError, WaitFor(State.Connected));
    }

    [Fact]
    public void AfterStopNothingListensAndBridgeAnswers502Or400()
    {
        TestEnv.WriteDevice(_ssh.Port, _ssh.Key("user_key"));
        _bridge.Start();
        _tunnel.Start();
        WaitFor(State.Connected);
        _tunnel.Stop();

        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 1081));
        Assert.StartsWith("HTTP/1.1 502", TestEnv.Proxy("GET http://127.0.0.1:9/ HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 502", TestEnv.Proxy("CONNECT 127.0.0.1:9 HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 400", TestEnv.Proxy("BOZUK\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 400", TestEnv.Proxy("GET /yalniz-yol HTTP/1.1\r\n\r\n"));
    }
}

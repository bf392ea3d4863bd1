using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace KolaBrowserWin.Services;

/// <summary>
/// Cihaz kaydındaki tünel erişimiyle SSH bağlantısı kurar ve dinamik yönlendirmenin
/// lokal ucunu 127.0.0.1:1081'de SOCKS5 olarak sunar. Bağlantı koparsa yeniden dener;
/// anahtar reddedilirse durur.
/// </summary>
public sealed class TunnelManager
{
    private const uint SocksPort = 1081;
    private const int RetryDelayMs = 3000;

    public enum State { Connecting, Connected, Retrying, AuthError }

    public event Action<State, string>? StateChanged;

    private readonly LicenseManager _license;
    private CancellationTokenSource? _cts;

    public TunnelManager(LicenseManager license)
    {
        _license = license;
    }

    public void Start()
    {
        Stop();
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => RunLoop(cts.Token));
    }

    public void Stop()
    {
        // İptal, bağlantıyı ve yönlendirmeyi bu çağrı içinde kapatır (bkz. token.Register).
        _cts?.Cancel();
        _cts = null;
    }

    private async Task RunLoop(CancellationToken token)
    {
        StateChanged?.Invoke(State.Connecting, "");
        for (var attempt = 1; ; attempt++)
        {
            var device = _license.Device();
            if (device == null)
            {
                StateChanged?.Invoke(State.AuthError, "Kayıtlı lisans yok");
                return;
            }
            try
            {
                using var key = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(device.TunnelKey)));
                using var client = new SshClient(device.TunnelHost, device.TunnelPort, device.TunnelUser, key);
                using var port = new ForwardedPortDynamic("127.0.0.1", SocksPort);
                using var stop = token.Register(client.Disconnect);
                await client.ConnectAsync(token);
                client.AddForwardedPort(port);
                port.Start();
                attempt = 1;
                StateChanged?.Invoke(State.Connected, "");
                while (client.IsConnected) await Task.Delay(1000, token);
            }
            catch (SshAuthenticationException)
            {
                StateChanged?.Invoke(State.AuthError, "Anahtar reddedildi");
                return;
            }
            catch
            {
                // Bağlantı kurulamadı veya koptu: aşağıda yeniden denenir.
            }
            if (token.IsCancellationRequested) return;
            StateChanged?.Invoke(State.Retrying, (attempt + 1) + ". deneme");
            try { await Task.Delay(RetryDelayMs, token); }
            catch { return; }
        }
    }
}

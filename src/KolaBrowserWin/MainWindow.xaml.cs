/*
 * Hosts the WebView2 browser and routes its traffic through HttpToSocksBridge, using a
 * proxy-server switch that points at the bridge's loopback port 8888. On load it starts the bridge
 * and initializes WebView2. It then either asks for activation, or starts the tunnel and checks
 * the license in the background. Tunnel state events drive the coloured status bar and trigger the
 * first page load once connected, and a successful activation dialog restarts the tunnel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using KolaBrowserWin.Services;
using Microsoft.Web.WebView2.Core;

namespace KolaBrowserWin;

public partial class MainWindow : Window
{
    private LicenseManager _license = null!;
    private TunnelManager _tunnel = null!;
    private HttpToSocksBridge _bridge = null!;
    private bool _pageLoaded;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _license = new LicenseManager();
        _tunnel = new TunnelManager(_license);
        _bridge = new HttpToSocksBridge();
        _tunnel.StateChanged += OnTunnelState;
        // The bridge is started before WebView2 is created, so the proxy that WebView2 is
        // configured with is already listening.
        _bridge.Start();

        try
        {
            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KolaBrowser", "WebView2");
            var opts = new CoreWebView2EnvironmentOptions("--proxy-server=http://127.0.0.1:8888");
            var env = await CoreWebView2Environment.CreateAsync(null, userData, opts);
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show("WebView2 başlatılamadı: " + ex.Message, "Kola Browser",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // If WebView2 fails to start, the method stops here, so neither the license check nor
            // the tunnel is started.
            return;
        }

        if (_license.Device() == null)
        {
            SetStatus("Lisans gerekli", "#FF5252");
            ShowActivation(null);
        }
        else
        {
            StartTunnel();
            // Fire-and-forget: the tunnel starts at once, and it is torn down later only if the
            // server reports the license as Invalid.
            _ = CheckStatusAsync();
        }
    }

    private async System.Threading.Tasks.Task CheckStatusAsync()
    {
        if (await _license.CheckStatusAsync() == LicenseManager.StatusResult.Invalid)
        {
            Dispatcher.Invoke(() =>
            {
                _license.ClearLicense();
                _tunnel.Stop();
                SetStatus("Lisans iptal edildi", "#FF5252");
                ShowActivation("Lisans iptal edildi veya süresi doldu.");
            });
        }
    }

    private void StartTunnel()
    {
        SetStatus("Bağlanıyor...", "#FFC107");
        _tunnel.Start();
    }

    private void OnTunnelState(TunnelManager.State state, string detail)
    {
        // UI updates are marshalled through the Dispatcher, so the handler works whichever thread
        // raises StateChanged.
        Dispatcher.Invoke(() =>
        {
            switch (state)
            {
                case TunnelManager.State.Connecting:
                    SetStatus("Bağlanıyor...", "#FFC107");
                    break;
                case TunnelManager.State.Connected:
                    SetStatus("Bağlı — trafik şifreli tünelde", "#4CAF50");
                    // _pageLoaded makes the start page load only on the first Connected after
                    // startup or activation; later reconnects keep the page the user is on.
                    if (!_pageLoaded)
                    {
                        _pageLoaded = true;
                        if (Web.CoreWebView2 != null) Web.CoreWebView2.Navigate("https://www.google.com");
                        else Web.Source = new Uri("https://www.google.com");
                    }
                    break;
                case TunnelManager.State.Retrying:
                    SetStatus(_pageLoaded ? "Tünel koptu — yeniden bağlanıyor (" + detail + ")"
                                          : "Bağlanıyor... (" + detail + ")", "#FF9800");
                    break;
                case TunnelManager.State.AuthError:
                    SetStatus("Lisans reddedildi", "#FF5252");
                    break;
            }
        });
    }

    private void SetStatus(string text, string color)
    {
        StatusText.Text = text;
        StatusBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    private void StatusBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ShowActivation(null);
    }

    private void ShowActivation(string? error)
    {
        var dlg = new ActivationWindow(_license, error) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // Resetting _pageLoaded makes the next Connected state navigate to the start page
            // again.
            _pageLoaded = false;
            StartTunnel();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Null-conditional calls cover the case where the window closes before OnLoaded has
        // assigned the services.
        _tunnel?.Stop();
        _bridge?.Stop();
        base.OnClosed(e);
    }
}

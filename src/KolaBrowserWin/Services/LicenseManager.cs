using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace KolaBrowserWin.Services;

/// <summary>
/// Lisans sunucusunun aktivasyonda verdiği cihaz kaydı: lisans bilgisi ve
/// bu cihaza açılan tünel erişimi (OpenSSH özel anahtarı dahil).
/// </summary>
public sealed class DeviceRecord
{
    public string LicenseCode { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string TunnelHost { get; set; } = "";
    public int TunnelPort { get; set; }
    public string TunnelUser { get; set; } = "";
    public string TunnelKey { get; set; } = "";
}

/// <summary>
/// Lisansı aktive eder, cihaz kaydını LocalApplicationData/KolaBrowser/license.json
/// dosyasında saklar ve lisans sunucusuna durumunu sorar.
/// </summary>
public sealed class LicenseManager
{
    public enum StatusResult { Valid, Invalid, Unknown }

    private const string DefaultServer = "https://lisans.kolabrowser.com";

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly HttpClient Http = new();

    private readonly string _server = Environment.GetEnvironmentVariable("KOLA_LICENSE_SERVER") ?? DefaultServer;
    private readonly string _file = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KolaBrowser", "license.json");

    public DeviceRecord? Device() =>
        File.Exists(_file) ? JsonSerializer.Deserialize<DeviceRecord>(File.ReadAllText(_file), Json) : null;

    public async Task<(bool ok, string? error)> ActivateAsync(string code)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(_server + "/activate",
                new { LicenseCode = code, DeviceName = Environment.MachineName }, Json);
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                try { return (false, (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()); }
                catch { return (false, null); }
            }
            var device = await resp.Content.ReadFromJsonAsync<DeviceRecord>(Json);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(device, Json));
            return (true, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (false, "Lisans sunucusuna ulaşılamadı.");
        }
    }

    public async Task<StatusResult> CheckStatusAsync()
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(_server + "/status",
                new { Device()?.LicenseCode }, Json);
            return resp.StatusCode switch
            {
                HttpStatusCode.OK => StatusResult.Valid,
                HttpStatusCode.Forbidden => StatusResult.Invalid,
                _ => StatusResult.Unknown,
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return StatusResult.Unknown;
        }
    }

    public void ClearLicense() => File.Delete(_file);
}

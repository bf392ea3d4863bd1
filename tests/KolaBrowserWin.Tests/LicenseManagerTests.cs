using KolaBrowserWin.Services;
using Xunit;

namespace KolaBrowserWin.Tests;

[Collection("Sıralı")]
public sealed class LicenseManagerTests : IClassFixture<LicenseStandIn>
{
    public LicenseManagerTests(LicenseStandIn server)
    {
        TestEnv.NewDataHome();
        Environment.SetEnvironmentVariable("KOLA_LICENSE_SERVER", server.Url);
    }

    [Fact]
    public async Task ActivationRefusedByServerShowsItsReasonAndStoresNothing()
    {
        var license = new LicenseManager();
        Assert.Equal((false, "Lisans kodu geçersiz."), await license.ActivateAsync("KOLA-1234"));
        Assert.Null(license.Device());
    }

    [Fact]
    public async Task InvalidStatusThenClearLicenseForgetsTheRecord()
    {
        TestEnv.WriteDevice(22, "anahtar");
        var license = new LicenseManager();
        Assert.Equal("KOLA-TEST", license.Device()?.LicenseCode);
        Assert.Equal(LicenseManager.StatusResult.Invalid, await license.CheckStatusAsync());
        license.ClearLicense();
        Assert.Null(new LicenseManager().Device());
    }

    [Fact]
    public async Task UnreachableServerFailsActivationAndKeepsLicenceAsUnknown()
    {
        Environment.SetEnvironmentVariable("KOLA_LICENSE_SERVER", "http://127.0.0.1:" + TestEnv.FreePort());
        TestEnv.WriteDevice(22, "anahtar");
        var license = new LicenseManager();
        Assert.Equal((false, "Lisans sunucusuna ulaşılamadı."), await license.ActivateAsync("KOLA-1234"));
        Assert.Equal(LicenseManager.StatusResult.Unknown, await license.CheckStatusAsync());
        Assert.NotNull(license.Device());
    }
}

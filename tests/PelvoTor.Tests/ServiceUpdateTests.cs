/*
 * Checks ServiceUpdateHostedService.ShouldApply, which allows an update only when the time falls
 * inside the night window around the configured check time, the package file exists, and no
 * applying lock sits in the app folder. Each test instance works in its own temporary folder,
 * deleted on dispose.
 */
using PelvoTor.Guard.Models;
using PelvoTor.Hosting;

namespace PelvoTor.Tests;

public sealed class ServiceUpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelvotor-svc-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AppliesOnlyInTheNightWindowWithAPackageAndNothingPending()
    {
        var config = new GuardConfig { ServiceUpdateCheckHour = 23, ServiceUpdateCheckMinute = 30 };
        var zip = Path.Combine(_dir, "update.zip");
        var appDir = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
        var inWindow = new DateTime(2026, 12, 10, 0, 15, 0); // okno 23:30–00:30 przez północ
        File.WriteAllText(zip, "zip");

        Assert.True(ServiceUpdateHostedService.ShouldApply(inWindow, config, zip, appDir));
        // One minute after the window ends is already refused.
        Assert.False(ServiceUpdateHostedService.ShouldApply(new DateTime(2026, 12, 10, 0, 31, 0), config, zip, appDir));
        Assert.False(ServiceUpdateHostedService.ShouldApply(inWindow, config, Path.Combine(_dir, "brak.zip"), appDir));

        // An empty lock file is enough to block the update.
        File.WriteAllText(Path.Combine(appDir, "svc-update.applying.lock"), "");
        Assert.False(ServiceUpdateHostedService.ShouldApply(inWindow, config, zip, appDir));
    }
}

/*
 * Runs the Guard's update logic against a Kestrel server on a loopback port, started in
 * InitializeAsync and stopped in DisposeAsync for each test. The server returns ZIP bodies built
 * in memory (a full package, one without PelvoTor.dll, and a corrupt one) and a version endpoint
 * that gives the same answer for every app name. Tests drive UpdateApplier, PackageValidation,
 * UpdateClient, GuardSelfUpdateService and GuardWorker's night window. Tests that point the static
 * AppState.UpdateCheckBaseUrl elsewhere restore it in finally.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PelvoTor.Guard;
using PelvoTor.Guard.Services;

namespace PelvoTor.Tests;

/// <summary>The Guard's portable logic (linked files), against a version server and packages served on 127.0.0.1.</summary>
public sealed class GuardTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    /// <summary>
    /// Holds the base address with the real port, known only after StartAsync. The version handler
    /// reads it on every request, so the download URLs it returns carry that port.
    /// </summary>
    private string _url = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        _server.MapGet("/pkg.zip", () => Results.File(Package(), "application/zip"));
        _server.MapGet("/bez-dll.zip", () => Results.File(Package(complete: false), "application/zip"));
        // The body starts like a ZIP but is not a valid archive.
        _server.MapGet("/corrupt.zip", () => Results.File("PK\u0003\u0004 to nie jest zip"u8.ToArray(), "application/zip"));
        _server.MapGet("/api/version/{app}", (string app) => Results.Json(new
        {
            Application = app, Version = "99.1.0.0", DlPath = _url + "/pkg.zip",
            VersionBeta = "99.2.0.0", DlPathBeta = _url + "/pkg-beta.zip", ForceUpdate = true,
        }));
        await _server.StartAsync();
        _url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// complete false leaves out PelvoTor.dll so validation has something to refuse. The user files
    /// are packed too, to prove the applier keeps the installed copies.
    /// </summary>
    private static byte[] Package(bool complete = true)
    {
        using var stream = new MemoryStream();
        // Disposing the archive at the end of this block writes its central directory, so ToArray
        // must come after the block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] content)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(content);
            }
            Add("PelvoTor.exe", "nowy exe"u8.ToArray());
            if (complete) Add("PelvoTor.dll", File.ReadAllBytes(typeof(Program).Assembly.Location));
            Add("PelvoTor.deps.json", "{}"u8.ToArray());
            Add("PelvoTor.runtimeconfig.json", "{}"u8.ToArray());
            Add("wwwroot/css/app.css", "body{}"u8.ToArray());
            Add("appsettings.json", "{\"nowe\":true}"u8.ToArray());
            Add("license.dat", "NOWA"u8.ToArray());
            Add("pelvotor.db", "NOWA BAZA"u8.ToArray());
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task PrefetchedPackageIsAppliedOverTheInstallationKeepingUserFiles()
    {
        // The exe must be replaced, while these three user files must keep their old content even
        // though the package carries new ones.
        var install = AppState.ExeDir;
        File.WriteAllText(Path.Combine(install, "PelvoTor.exe"), "stary exe");
        File.WriteAllText(Path.Combine(install, "appsettings.json"), "{\"stare\":true}");
        File.WriteAllText(Path.Combine(install, "license.dat"), "LICENCJA");
        File.WriteAllText(Path.Combine(install, "pelvotor.db"), "DANE");

        Assert.True(await UpdateApplier.PrefetchAsync(_url + "/pkg.zip", "99.1.0.0"));
        Assert.True(UpdateApplier.IsPrefetchedFor("99.1.0.0"));
        var result = await UpdateApplier.ApplyPrefetchedAsync(InstallType.None);

        Assert.True(result.Ok, result.Message);
        Assert.Equal("nowy exe", File.ReadAllText(Path.Combine(install, "PelvoTor.exe")));
        Assert.Equal("body{}", File.ReadAllText(Path.Combine(install, "wwwroot", "css", "app.css")));
        Assert.Equal("{\"stare\":true}", File.ReadAllText(Path.Combine(install, "appsettings.json")));
        Assert.Equal("LICENCJA", File.ReadAllText(Path.Combine(install, "license.dat")));
        Assert.Equal("DANE", File.ReadAllText(Path.Combine(install, "pelvotor.db")));
    }

    [Fact]
    public async Task ApplyWithoutAVersionDownloadsANewAddressInsteadOfTheFailedPackage()
    {
        // After this package fails, the next call with another URL must download that URL, not
        // reuse what the failed call left behind.
        var failed = await UpdateApplier.ApplyAsync(_url + "/bez-dll.zip", InstallType.None);
        Assert.Equal("Aktualizacja nie powiodła się: Paczka aktualizacji nie zawiera pliku PelvoTor.dll.", failed.Message);

        var result = await UpdateApplier.ApplyAsync(_url + "/pkg.zip", InstallType.None);
        Assert.True(result.Ok, result.Message);
    }

    [Fact]
    public async Task CorruptPackageIsRefused()
    {
        Assert.False(await UpdateApplier.PrefetchAsync(_url + "/corrupt.zip", "98.0.0.0"));
        Assert.False(UpdateApplier.IsPrefetchedFor("98.0.0.0"));
    }

    [Fact]
    public void PackageValidationRefusesAFolderWithoutTheAppFiles()
    {
        var folder = Directory.CreateTempSubdirectory("pelvotor-pkg-").FullName;
        File.WriteAllText(Path.Combine(folder, "PelvoTor.exe"), "exe");

        // The message is the same one ApplyAsync wraps in the earlier test.
        var error = Assert.Throws<InvalidDataException>(() => PackageValidation.ValidateApplicationDirectory(folder));
        Assert.Equal("Paczka aktualizacji nie zawiera pliku PelvoTor.dll.", error.Message);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task UpdateCheckReadsTheVersionAnswerAndReportsAnUnreachableServer()
    {
        // The static is saved and restored in finally even when an assertion throws.
        var original = AppState.UpdateCheckBaseUrl;
        try
        {
            AppState.UpdateCheckBaseUrl = _url + "/api/version/";
            var stable = await UpdateClient.CheckAsync(useBeta: false);
            Assert.Equal((UpdateClient.ReadCurrentServiceVersion(), "99.1.0.0", _url + "/pkg.zip", true, true, (string?)null),
                (stable.CurrentVersion, stable.LatestVersion, stable.DownloadUrl, stable.UpdateAvailable, stable.ForceUpdate, stable.ErrorMessage));
            var beta = await UpdateClient.CheckAsync(useBeta: true);
            Assert.Equal(("99.2.0.0", _url + "/pkg-beta.zip"), (beta.LatestVersion, beta.DownloadUrl));
            Assert.False((await UpdateClient.CheckAsync(AppState.UpdateAppName, "99.1.0.0", useBeta: false)).UpdateAvailable);

            // Port 1 on loopback is expected to refuse, giving the unreachable-server error.
            AppState.UpdateCheckBaseUrl = "http://127.0.0.1:1/api/version/";
            var down = await UpdateClient.CheckAsync(useBeta: false);
            Assert.False(down.UpdateAvailable);
            Assert.StartsWith("Serwer aktualizacji niedostępny", down.ErrorMessage);
        }
        finally
        {
            AppState.UpdateCheckBaseUrl = original;
        }
    }

    [Fact]
    public async Task GuardPackageWithoutItsExeLeavesNoEarlierVersionWaitingForTheSwap()
    {
        // Fakes an earlier download waiting for the swap. ReadPending needs both the files folder
        // and pending.txt.
        var work = Path.Combine(AppState.CommonDataDir, "guard-update");
        Directory.CreateDirectory(Path.Combine(work, "files"));
        File.WriteAllText(Path.Combine(work, "pending.txt"), "99.0.0.0");
        var original = AppState.UpdateCheckBaseUrl;
        try
        {
            AppState.UpdateCheckBaseUrl = _url + "/api/version/";
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => new GuardSelfUpdateService().CheckAndDownloadAsync(useBeta: false));
            Assert.Equal("Paczka Guarda nie zawiera PelvoTor.Guard.exe.", error.Message);
            Assert.False(File.Exists(Path.Combine(work, "pending.txt")));
        }
        finally
        {
            AppState.UpdateCheckBaseUrl = original;
        }
    }

    /// <summary>
    /// The window starts at 23:30. At 14:00 the update applies only with force or on the first
    /// cycle, while 00:20 must count as inside, so the check wraps past midnight.
    /// </summary>
    [Theory]
    [InlineData(false, false, 14, 0, false)]  // dzień, nie pierwszy cykl
    [InlineData(true, false, 14, 0, true)]    // force
    [InlineData(false, true, 14, 0, true)]    // pierwszy cykl po starcie
    [InlineData(false, false, 0, 20, true)]   // okno 23:30–00:30 przez północ
    public void AutoApplyFollowsForceFirstCycleAndTheNightWindow(bool force, bool initial, int hour, int minute, bool expected)
        => Assert.Equal(expected, GuardWorker.ShouldApplyNowAt(force, initial, 23, 30, new DateTime(2026, 12, 10, hour, minute, 0)));
}

/*
 * Tests the MidaDex log store end to end. A generic host wired with AddMidaDex and UseMidaDex
 * writes log events into a SQLite file inside a fresh temporary folder, and LogReader,
 * LogRetentionService and the LogBrowser page read and manage them. InitializeAsync builds and
 * starts a host for every test, then polls until the settings row exists. DisposeAsync stops the
 * host and clears SQLite's connection pool so that no file stays open, and only then deletes the
 * folder. Logged events reach the database after a delay, so tests poll with Until instead of
 * reading right after logging.
 */
using Bunit;
using MidaDex;
using MidaDex.Components.Pages;
using MidaDex.Data;
using MidaDex.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelvoTor.Tests;

/// <summary>
/// xUnit creates a new instance per test, so each test gets its own folder, database and host.
/// </summary>
public sealed class MidaDexTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "midadex-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in InitializeAsync; null until then.
    /// </summary>
    private IHost _host = null!;

    public async Task InitializeAsync()
    {
        // The log database's folder does not exist yet: AddMidaDex creates it.
        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["MidaDex:ConnectionString"] = $"DataSource={Path.Combine(_dir, "Data", "logs.db")}",
                ["MidaDex:AppNamespace"] = "PelvoTor",
                ["MidaDex:AppName"] = "PelvoTor",
            }))
            .ConfigureServices((ctx, services) => services.AddMidaDex(ctx.Configuration))
            .UseMidaDex()
            .Build();
        await _host.StartAsync();
        // UstawieniaAsync returns null until the settings row exists. Waiting for it means the
        // database is ready before a test reads or changes settings.
        await Until(async () => await Db().UstawieniaAsync() != null);
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        // Pooled connections keep the database files open, and Directory.Delete can fail on a file
        // that is still held.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each call returns a new context, which the caller must dispose.
    /// </summary>
    private LogDbContext Db() => _host.Services.GetRequiredService<IDbContextFactory<LogDbContext>>().CreateDbContext();

    /// <summary>
    /// Polls up to 100 times with 100 ms pauses, about 10 seconds. It then asserts once more, so a
    /// timeout fails the test instead of passing silently.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }

    /// <summary>
    /// Covers the last hour with a page size of 100. The optional filters default to null.
    /// </summary>
    private static LogQueryParams Query(IReadOnlyList<string>? levels = null, string? search = null, string? source = null)
        => new(DateTime.UtcNow.AddHours(-1), levels, search, source, null, 100);

    [Fact]
    public void LegacyLogDatabaseGetsTheLogSourceColumnAndTheSettingsTable()
    {
        // The legacy file sits in the same temporary folder, so DisposeAsync removes it as well.
        var legacy = $"DataSource={Path.Combine(_dir, "legacy.db")}";
        using var conn = new SqliteConnection(legacy);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "CREATE TABLE LogEntries (Id INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp TEXT NOT NULL, Level TEXT NOT NULL, " +
            "Message TEXT NOT NULL, Exception TEXT NULL, SourceContext TEXT NULL, Properties TEXT NULL, App TEXT NOT NULL);";
        cmd.ExecuteNonQuery();

        // Only services are registered and no provider is built. The assertions below therefore
        // expect registration alone to upgrade the existing file.
        new ServiceCollection().AddMidaDex(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["MidaDex:ConnectionString"] = legacy }).Build());

        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('LogEntries') WHERE name = 'LogSource';";
        Assert.Equal(1L, cmd.ExecuteScalar());
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('LogSettings', 'IX_LogEntries_LogSource');";
        // Both the settings table and the index on the new column must exist.
        Assert.Equal(2L, cmd.ExecuteScalar());
    }

    [Fact]
    public async Task AppEventsReachSqliteAndReaderFiltersThem()
    {
        var loggers = _host.Services.GetRequiredService<ILoggerFactory>();
        // The category lies under the configured AppNamespace, so these events count as the app's
        // own.
        var app = loggers.CreateLogger("PelvoTor.Services.Journal");
        app.LogInformation("Zamowienie {OrderId} zebrane", 101);
        app.LogWarning("Brak produktu w zamowieniu {OrderId}", 102);
        app.LogDebug("Szczegoly debug");
        // A debug event and one from a framework category, which the assertions below expect to be
        // left out.
        loggers.CreateLogger("Microsoft.AspNetCore.Routing").LogInformation("Szum frameworka");

        var reader = _host.Services.GetRequiredService<LogReader>();
        var fromApp = Query(source: "PelvoTor.Services.Journal");
        // Waits until both app events are stored.
        await Until(async () => (await reader.GetPageAsync(fromApp)).FilteredTotal >= 2);
        // The extra pause gives any wrongly accepted debug or framework event time to be written,
        // so the absence checks below mean something.
        await Task.Delay(1500);

        var all = await reader.GetPageAsync(Query());
        Assert.DoesNotContain(all.Entries, e => e.Level == "Debug" || e.Message.Contains("Szum"));
        Assert.Equal(2, (await reader.GetPageAsync(fromApp)).FilteredTotal);

        var warnings = await reader.GetPageAsync(Query(levels: ["Warning"]));
        // The stored message has the placeholder replaced by its value, 102.
        Assert.Equal("Brak produktu w zamowieniu 102", Assert.Single(warnings.Entries).Message);
        Assert.Single((await reader.GetPageAsync(Query(search: "zebrane"))).Entries);
        Assert.Empty((await reader.GetPageAsync(Query(source: "Inne.Zrodlo"))).Entries);
    }

    [Fact]
    public async Task RetentionDeletesOldRowsAndTrimsToTheRowLimit()
    {
        // Seeds Days 30 and MaxRows 3, one row 40 days old, and five rows from ten to six minutes
        // ago. The changed settings are saved in the same SaveChangesAsync call.
        await using (var db = Db())
        {
            var settings = (await db.UstawieniaAsync())!;
            settings.Days = 30;
            settings.MaxRows = 3;
            settings.MaxMegabytes = 0;
            db.LogEntries.Add(new LogEntry { Timestamp = DateTime.UtcNow.AddDays(-40), Level = "Information", Message = "stary", App = "PelvoTor" });
            for (var i = 0; i < 5; i++)
                db.LogEntries.Add(new LogEntry { Timestamp = DateTime.UtcNow.AddMinutes(-10 + i), Level = "Information", Message = $"nowy {i}", App = "PelvoTor" });
            await db.SaveChangesAsync();
        }

        // Finds the retention service among the registered hosted services and runs one cleanup
        // directly, without waiting for its schedule.
        var retention = _host.Services.GetServices<IHostedService>().OfType<LogRetentionService>().Single();
        await retention.CleanupAsync(CancellationToken.None);

        await using var check = Db();
        var left = await check.LogEntries.OrderBy(e => e.Timestamp).Select(e => e.Message).ToListAsync();
        // The 40-day-old row falls outside the 30 days. The five recent rows are then trimmed to
        // the three newest, which leaves the last three.
        Assert.Equal(["nowy 2", "nowy 3", "nowy 4"], left);
    }

    [Fact]
    public async Task LogBrowserRendersEntriesAndSavesRetentionSettings()
    {
        await using (var db = Db())
        {
            db.LogEntries.Add(new LogEntry { Timestamp = DateTime.UtcNow, Level = "Error", Message = "Blad synchronizacji", SourceContext = "PelvoTor.Sync", App = "PelvoTor" });
            await db.SaveChangesAsync();
        }

        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Services the page needs come from the running host.
        ctx.Services.AddFallbackServiceProvider(_host.Services);
        var page = ctx.Render<LogBrowser>();

        page.WaitForAssertion(() => Assert.Contains("Blad synchronizacji", page.Markup));

        await page.Find("button.settings-btn").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Retencja logów", page.Markup));
        // The second input in the settings dialog; the final check shows that it holds MaxRows.
        await page.FindAll(".midadex-modal-body input")[1].ChangeAsync(new() { Value = "500" });
        await page.Find("button.btn-gradient-success").ClickAsync(new());

        // The dialog closing shows that the save completed.
        page.WaitForAssertion(() => Assert.DoesNotContain("Retencja logów", page.Markup));
        await using var check = Db();
        Assert.Equal(500, (await check.UstawieniaAsync())!.MaxRows);
    }
}

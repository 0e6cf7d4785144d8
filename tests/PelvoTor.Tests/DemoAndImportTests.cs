/*
 * Two groups of tests. The demo test shares one `DemoPelvoTorApp` through an xUnit collection
 * fixture and checks that the demo history fills the home page KPIs. The import tests build small
 * SQLite files in a temporary folder and run `Program.Main` with the import command, then check
 * the exit code, the report file and the destination database.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PelvoTor.Services;

namespace PelvoTor.Tests;

/// <summary>
/// The collection definition makes xUnit create one `DemoPelvoTorApp` for every class marked
/// `[Collection("demo")]`.
/// </summary>
[CollectionDefinition("demo")]
public sealed class DemoCollection : ICollectionFixture<DemoPelvoTorApp>;

[Collection("demo")]
public sealed class DemoModeTests(DemoPelvoTorApp app)
{
    [Fact]
    public async Task DemoDataFillsTodaysKpis()
    {
        _ = app.Server; // start: DemoDataHostedService generates its history while the host starts

        using var scope = app.Services.CreateScope();
        // The range is yesterday through today, so the demo history has to cover those two days.
        var home = await scope.ServiceProvider.GetRequiredService<OrderStatisticsService>()
            .GetHomeDataAsync(DateTime.Today.AddDays(-1), DateTime.Today);

        Assert.True(home.KpiSummary.TotalCollectedOrders > 0);
        Assert.True(home.KpiSummary.TotalPackedOrders > 0);
        Assert.True(home.KpiSummary.AvgPackingTime > 0);
    }
}

public sealed class DatabaseImportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and `Dispose`
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelvotor-import-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Sqlite(string name, string schema)
    {
        var path = Path.Combine(_dir, name);
        // `Pooling=False` lets the file be released when the connection is disposed, so the import
        // can open it and `Dispose` can delete the folder.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = schema;
        cmd.ExecuteNonQuery();
        return path;
    }

    private (int Code, string Report) Import(string source, string destination)
    {
        var report = Path.Combine(_dir, "report.txt");
        // `Main` gets the command, the source, the destination and the report path. The report is
        // read after `Main` returns, so it must be written on failure too.
        var code = Program.Main([Hosting.DatabaseImport.Command, source, destination, report]);
        return (code, File.ReadAllText(report));
    }

    [Fact]
    public void PelvoTorDatabaseIsCopiedWithABackup()
    {
        // `AppSettings` and `OrderInfo` mark a source as a PelvoTor database; a file with only
        // `Invoices` is refused in the next test.
        var source = Sqlite("old.db", "CREATE TABLE AppSettings(Id INTEGER); CREATE TABLE OrderInfo(Id INTEGER); INSERT INTO OrderInfo VALUES (7);");
        var destination = Path.Combine(_dir, "new", "pelvotor.db");

        var (code, report) = Import(source, destination);

        Assert.Equal(0, code);
        Assert.Contains("Przeniesiono dane", report);
        using var conn = new SqliteConnection($"Data Source={destination};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id FROM OrderInfo";
        Assert.Equal(7L, cmd.ExecuteScalar());
        // Exactly one backup named `before-guard-*.sqlite` must appear in a `backups` folder
        // beside the destination.
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, "new", "backups"), "before-guard-*.sqlite"));
    }

    [Fact]
    public void ForeignDatabaseAndExistingDestinationAreRefused()
    {
        var foreign = Sqlite("foreign.db", "CREATE TABLE Invoices(Id INTEGER);");
        var (code, report) = Import(foreign, Path.Combine(_dir, "a.db"));
        Assert.Equal(1, code);
        Assert.Contains("Wybrany plik nie zawiera bazy PelvoTor.", report);
        // A refused import leaves nothing at the destination path.
        Assert.False(File.Exists(Path.Combine(_dir, "a.db")));

        var source = Sqlite("old.db", "CREATE TABLE AppSettings(Id INTEGER); CREATE TABLE OrderInfo(Id INTEGER);");
        var existing = Sqlite("existing.db", "CREATE TABLE Keep(Id INTEGER);");
        (code, report) = Import(source, existing);
        Assert.Equal(1, code);
        Assert.Contains("Baza docelowa lub jej pliki robocze już istnieją.", report);
    }
}

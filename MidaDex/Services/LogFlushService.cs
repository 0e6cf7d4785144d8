using MidaDex;
using MidaDex.Data;
using MidaDex.Sinks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace MidaDex.Services;

// Procesor w tle, który zapisuje wpisy zebrane w LogQueue do bazy SQLite,
// w jednej transakcji wiele wpisów zamiast jednego na operację.
internal sealed class LogFlushService : BackgroundService
{
    private readonly IDbContextFactory<LogDbContext> _dbf;
    private readonly IOptions<MidaDexOptions> _opts;
    private readonly TimeSpan _interval;

    public LogFlushService(IDbContextFactory<LogDbContext> dbf, IOptions<MidaDexOptions> opts)
    {
        _dbf = dbf;
        _opts = opts;
        // Ujemna / zerowa wartość daje interwał 1 s.
        var intervalSec = Math.Max(1, opts.Value.FlushIntervalSeconds);
        _interval = TimeSpan.FromSeconds(intervalSec);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wstępna inicjalizacja bazy — EnsureCreatedAsync + seedowanie ustawień retencji z opcji.
        try
        {
            await using var db = await _dbf.CreateDbContextAsync(stoppingToken);
            await db.Database.EnsureCreatedAsync(stoppingToken);
            // Kolumny/indeksy dodane po pierwszym wydaniu — EnsureCreatedAsync nie dodaje ich do istniejącej bazy.
            await EnsureSchemaUpgradesAsync(db, stoppingToken);
            // The settings are seeded only when the table is empty. Later runs keep the values set
            // by admins, apart from the clamping done below.
            if (!await db.LogSettings.AnyAsync(stoppingToken))
            {
                var r = _opts.Value.Retention;
                db.LogSettings.Add(new LogSettings
                {
                    Id = 1,
                    Days = r.Days,
                    MaxRows = r.MaxRows,
                    MaxMegabytes = r.MaxMegabytes,
                    UpdatedAt = DateTime.UtcNow,
                });
                // If this save fails, no settings row exists, and LogRetentionService skips every
                // sweep until one does.
                try { await db.SaveChangesAsync(stoppingToken); }
                catch { }
            }
            else
            {
                var s = await db.UstawieniaAsync(stoppingToken);
                if (s != null)
                {
                    // Limit rozmiaru z konfiguracji jest pułapem dla wartości w bazie, a limit wierszy — minimum.
                    var zmienione = false;
                    var maxMb = _opts.Value.Retention.MaxMegabytes;
                    // Example: with a configured limit of 100 MB, a stored 0 or 500 becomes 100,
                    // and a stored 50 stays 50.
                    if (maxMb > 0 && (s.MaxMegabytes <= 0 || s.MaxMegabytes > maxMb))
                    {
                        s.MaxMegabytes = maxMb;
                        zmienione = true;
                    }
                    var maxRows = _opts.Value.Retention.MaxRows;
                    // Example: with a configured limit of 10000, a stored 5000 is raised to 10000.
                    // A stored 0 (no row limit) stays 0.
                    if (maxRows > 0 && s.MaxRows > 0 && s.MaxRows < maxRows)
                    {
                        s.MaxRows = maxRows;
                        zmienione = true;
                    }
                    if (zmienione)
                    {
                        s.UpdatedAt = DateTime.UtcNow;
                        try { await db.SaveChangesAsync(stoppingToken); }
                        catch { }
                    }
                }
            }
        }
        catch { /* błąd inicjalizacji bazy logu nie powinien uśmiercić startu */ }

        // Pętla właściwa: drzemka, a potem zapis kolejki (FlushAsync).
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // When Delay is cancelled, the loop exits straight to the final flush below.
                await Task.Delay(_interval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
            await FlushAsync(stoppingToken);
        }

        // CancellationToken.None is used because stoppingToken is already cancelled here. Entries
        // queued before shutdown still get written.
        await FlushAsync(CancellationToken.None);
    }

    // Migracje schemy spoza `EnsureCreatedAsync` — dodaje kolumny / indeksy wprowadzone po pierwszym
    // wydaniu. Funkcja jest idempotentna: sprawdza, czy obiekt istnieje, i tylko wtedy go tworzy.
    private static async Task EnsureSchemaUpgradesAsync(LogDbContext db, CancellationToken ct)
    {
        try
        {
            var conn = db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);

            // Write-Ahead Logging — readers don't block writers, writers don't block readers.
            // synchronous=NORMAL is safe with WAL: a power loss can lose a few transactions, never corrupt.
            await using (var wal = conn.CreateCommand())
            {
                // journal_size_limit is in bytes: 67108864 = 64 × 1024 × 1024, i.e. 64 MiB.
                wal.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA journal_size_limit=67108864;";
                await wal.ExecuteNonQueryAsync(ct);
            }

            // Dodanie kolumny LogSource, jeśli brakuje (baza z wersji sprzed obsługi LogSource).
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(LogEntries);";
            // Column names are compared case-insensitively, as SQLite treats them.
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var rdr = await cmd.ExecuteReaderAsync(ct))
            {
                while (await rdr.ReadAsync(ct))
                {
                    var name = rdr["name"]?.ToString();
                    if (!string.IsNullOrEmpty(name)) existingColumns.Add(name);
                }
            }

            if (!existingColumns.Contains("LogSource"))
            {
                await using var add = conn.CreateCommand();
                add.CommandText = "ALTER TABLE LogEntries ADD COLUMN LogSource TEXT NULL;";
                await add.ExecuteNonQueryAsync(ct);
            }

            await using var idx = conn.CreateCommand();
            // This runs after the ALTER, so the column exists. IF NOT EXISTS makes repeated starts
            // harmless.
            idx.CommandText = "CREATE INDEX IF NOT EXISTS IX_LogEntries_LogSource ON LogEntries(LogSource);";
            await idx.ExecuteNonQueryAsync(ct);
        }
        catch { /* upgrade schemy nie powinien uśmiercić startu ani panelu */ }
    }

    // Kolejkę opróżnia tylko pętla ExecuteAsync; ConcurrentQueue nie wymaga blokad.
    private async Task FlushAsync(CancellationToken ct)
    {
        // This cheap check skips creating a DbContext on ticks with nothing queued.
        if (LogQueue.Pending.IsEmpty) return;

        var batch = new List<LogEntry>(64);
        // Drains everything queued up to now. Entries enqueued during the drain either join this
        // batch or wait for the next tick.
        while (LogQueue.Pending.TryDequeue(out var e))
            batch.Add(e);

        if (batch.Count == 0) return;

        // A batch that fails to save is dropped; its entries are not put back in the queue.
        try
        {
            await using var db = await _dbf.CreateDbContextAsync(ct);
            db.LogEntries.AddRange(batch);
            await db.SaveChangesAsync(ct);
        }
        catch { /* jeden batch, który się nie zapisze, nie powinien uśmiercić procesora */ }
    }
}

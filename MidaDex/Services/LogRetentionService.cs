using System.Linq;
using MidaDex;
using MidaDex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace MidaDex.Services;

// Okresowe kasowanie wpisów poza progiem retencji — wg dni, liczby wpisów i (jeśli przekroczony) wg
// rozmiaru bazy. Pauza między przebiegami to Retention.IntervalMinutes z MidaDexOptions.
internal sealed class LogRetentionService : BackgroundService
{
    // Liczba prób checkpointu i VACUUM oraz przerwa między nimi.
    private const int ProbOddaniaMiejsca = 20;
    /// <summary>
    /// 20 attempts × 500 ms means one OddajMiejsceAsync call can wait about 10 s in delays alone.
    /// </summary>
    private static readonly TimeSpan PrzerwaMiedzyProbami = TimeSpan.FromMilliseconds(500);

    private readonly IDbContextFactory<LogDbContext> _dbf;
    private readonly IOptionsMonitor<MidaDexOptions> _opts;

    public LogRetentionService(IDbContextFactory<LogDbContext> dbf, IOptionsMonitor<MidaDexOptions> opts)
    {
        _dbf = dbf;
        _opts = opts;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Pauza na "rozkręcenie się" apki; pierwszy sweep 30 s po starcie.
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
        catch (TaskCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            await CleanupAsync(stoppingToken);
            // The interval is re-read each round, so a config reload takes effect on the next
            // pause. The minimum is 1 minute.
            var intervalMin = Math.Max(1, _opts.CurrentValue.Retention.IntervalMinutes);
            try { await Task.Delay(TimeSpan.FromMinutes(intervalMin), stoppingToken); }
            catch (TaskCanceledException) { return; }
        }
    }

    internal async Task CleanupAsync(CancellationToken ct)
    {
        try
        {
            await using var db = await _dbf.CreateDbContextAsync(ct);
            var s = await db.UstawieniaAsync(ct);
            if (s is null) return;

            // 1) Kasowanie starszych niż Days dni
            if (s.Days > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-s.Days);
                await db.LogEntries.Where(e => e.Timestamp < cutoff).ExecuteDeleteAsync(ct);
            }

            // 2) Kasowanie najstarszych, jak przekracza MaxRows
            if (s.MaxRows > 0)
            {
                var total = await db.LogEntries.LongCountAsync(ct);
                if (total > s.MaxRows)
                {
                    // Example: with 120000 rows and MaxRows 100000, the 20000 oldest rows are
                    // deleted.
                    var nadmiar = total - s.MaxRows;
                    // Take accepts only an int. Any excess beyond int.MaxValue is left for later
                    // sweeps.
                    await db.LogEntries.OrderBy(e => e.Timestamp)
                        .Take((int)Math.Min(nadmiar, int.MaxValue))
                        .ExecuteDeleteAsync(ct);
                }
            }

            // 3) Kasowanie, jak plik bazy przekracza MaxMegabytes. SQLite nie skraca pliku zaraz po DELETE,
            //    tylko powiększa freelist; `wal_checkpoint(TRUNCATE)` przenosi WAL do pliku głównego i go obcina,
            //    a `VACUUM` przepisuje bazę do świeżego pliku.
            if (s.MaxMegabytes > 0)
            {
                var sciezka = SciezkaBazy(db);
                // Rzeczywisty rozmiar na dysku (plik + WAL + SHM), a gdy się nie da — `page_count * page_size`.
                var naDysku = RozmiarNaDyskuMb(sciezka) ?? await GetDbSizeMbAsync(db, ct);
                var naWejsciu = naDysku;
                var rundy = 0;
                var bezSkutku = false;
                // At most 8 rounds per sweep. rundy counts every round started.
                while (naDysku > s.MaxMegabytes && rundy++ < 8)
                {
                    var total = await db.LogEntries.LongCountAsync(ct);
                    if (total == 0) break;
                    // kasujemy taki ułamek wpisów, o ile na dysku za dużo (+ 10 % zapasu); najwyżej 90 %.
                    var nadmiar = (double)(naDysku - s.MaxMegabytes) / naDysku;
                    // Example: 150 MB on disk with a 100 MB limit gives nadmiar 0.333, plus 0.1 =
                    // 0.433. With 1000 rows, Ceiling(433.3) = 434 rows are deleted. At 1000 MB
                    // over a 10 MB limit the fraction is capped at 0.9.
                    var doUsuniecia = (long)Math.Ceiling(total * Math.Min(0.9, nadmiar + 0.1));
                    if (doUsuniecia <= 0) break;
                    var usunieto = await db.LogEntries.OrderBy(e => e.Timestamp)
                        .Take((int)Math.Min(doUsuniecia, int.MaxValue))
                        .ExecuteDeleteAsync(ct);
                    if (usunieto == 0) break; // nie ma czego kasować; nie powtarzamy w nieskończoność
                    var przedOddaniem = naDysku;
                    var oddane = await OddajMiejsceAsync(db, ct);
                    // The size is re-measured after reclaiming space, so the loop condition and
                    // the "no gain" check see the reclaimed size.
                    naDysku = RozmiarNaDyskuMb(sciezka) ?? await GetDbSizeMbAsync(db, ct);
                    if (!oddane) { bezSkutku = true; break; }
                    // Jeśli VACUUM nie zmniejszył pliku, dalsze kasowanie nic nie da — przerywamy.
                    if (naDysku >= przedOddaniem) { bezSkutku = true; break; }
                }

                // Nie dało się zejść pod próg — zostaje tylko komunikat na stderr.
                if (bezSkutku)
                {
                    Console.Error.WriteLine(
                        $"[MidaDex] Dziennik zajmuje {naDysku} MB przy limicie {s.MaxMegabytes} MB. " +
                        $"Przez {ProbOddaniaMiejsca} prob nie trafilem na chwile, w ktorej zaden proces " +
                        "nie czyta z bazy — przy otwartej transakcji odczytu SQLite nie skroci pliku. Przerywam kasowanie, zeby nie stracic dziennika bez zadnego zysku; nastepne sprzatanie sprobuje znowu. Wolne strony i tak zostana uzyte ponownie przez nowe wpisy, wiec dziennik nie bedzie rosl dalej.");
                }
                else if (naDysku > s.MaxMegabytes)
                {
                    Console.Error.WriteLine(
                        $"[MidaDex] Dziennik zajmuje {naDysku} MB przy limicie {s.MaxMegabytes} MB " +
                        $"(na wejściu {naWejsciu} MB, {rundy} rund sprzątania). Nie schodzę niżej.");
                }
            }

            // Space is also reclaimed after the day and row deletes, which do not shrink the file
            // on their own.
            await OddajMiejsceAsync(db, ct);
        }
        catch { /* sweep, który się nie powiedzie, nie powinien uśmiercić procesora — ponawiamy przy następnym sweep'ie */ }
    }

    internal static async Task<bool> OddajMiejsceAsync(LogDbContext db, CancellationToken ct)
    {
        // The delay sits in the increment, so it also runs after the last failed attempt.
        // Cancellation there propagates out of this method.
        for (var proba = 0; proba < ProbOddaniaMiejsca; proba++, await Task.Delay(PrzerwaMiedzyProbami, ct))
        {
            try
            {
                // wal_checkpoint(TRUNCATE) zwraca busy=0 tylko wtedy, gdy żaden czytelnik nie trzyma snapshotu;
                // inaczej VACUUM nie skróci pliku.
                if (!await CheckpointCzystyAsync(db, ct)) continue;

                // VACUUM runs only when enough pages are free. Otherwise the checkpoint alone
                // counts as success.
                if (await HasManyFreePagesAsync(db, ct))
                    await db.Database.ExecuteSqlRawAsync("VACUUM", ct);

                // A second checkpoint moves the WAL written by VACUUM into the main file and
                // truncates it. Success requires that one to find no busy reader as well.
                if (await CheckpointCzystyAsync(db, ct)) return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { /* nie powinien uśmiercić sweepu; spróbujemy w kolejnej próbie */ }
        }

        return false;
    }

    private static async Task<bool> CheckpointCzystyAsync(LogDbContext db, CancellationToken ct)
    {
        var polaczenie = db.Database.GetDbConnection();
        if (polaczenie.State != System.Data.ConnectionState.Open) await polaczenie.OpenAsync(ct);
        await using var cmd = polaczenie.CreateCommand();
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        await using var czytnik = await cmd.ExecuteReaderAsync(ct);
        // Column 0 of the wal_checkpoint result is the busy flag. When no row comes back, it
        // counts as clean.
        if (!await czytnik.ReadAsync(ct)) return true;
        return czytnik.GetInt32(0) == 0;
    }

    // Ścieżka pliku głównego bazy albo `null` dla `:memory:`, który nie ma miejsca na dysku do liczenia.
    private static string? SciezkaBazy(LogDbContext db)
    {
        try
        {
            var zrodlo = db.Database.GetDbConnection().DataSource;
            // A null path makes callers fall back to the page_count × page_size size.
            return string.IsNullOrWhiteSpace(zrodlo) || zrodlo.Contains(":memory:", StringComparison.OrdinalIgnoreCase) ? null : zrodlo;
        }
        catch { return null; }
    }

    // Plik bazy razem z sidecars WAL i SHM — to, co SQLite zajmuje na dysku.
    private static long? RozmiarNaDyskuMb(string? sciezka)
    {
        if (sciezka is null) return null;
        try
        {
            long bajty = 0;
            foreach (var sidecar in new[] { sciezka, sciezka + "-wal", sciezka + "-shm" })
                if (File.Exists(sidecar)) bajty += new FileInfo(sidecar).Length;
            return bajty == 0 ? null : bajty / 1024 / 1024;
        }
        catch { return null; }
    }

    private static async Task<bool> HasManyFreePagesAsync(LogDbContext db, CancellationToken ct)
    {
        try
        {
            var conn = db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT freelist_count, page_count FROM pragma_freelist_count(), pragma_page_count()";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct)) return false;
            var wolne = r.GetInt64(0);
            var wszystko = r.GetInt64(1);
            // VACUUM, gdy wolnych stron jest ponad 2 000 albo stanowią ponad 20 % bazy.
            return wolne > 2000 || (wszystko > 0 && wolne * 5 > wszystko);
        }
        catch { return false; }
    }

    // Rozmiar z pragma page_count×page_size — nie uwzględnia pliku WAL; używany, gdy rozmiaru na dysku nie da się odczytać.
    private static async Task<long> GetDbSizeMbAsync(LogDbContext db, CancellationToken ct)
    {
        try
        {
            var conn = db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()";
            var bajty = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            // This is floored to whole MB. Any failure gives 0.
            return bajty / 1024 / 1024;
        }
        catch { return 0; }
    }
}

/*
 * Reads log rows from a SQLite database over one long-lived connection. It serves paged, filtered
 * queries and summary figures: level counts for the last day, file size and growth, and distinct
 * source and app names for filter lists. Every public method first takes the one-slot semaphore
 * and then calls EnsureOpenAsync, so the connection is opened and tuned on first use and never
 * used by two calls at once. GetPageAsync turns a LogQueryParams into SQL through BuildWhere,
 * which emits only placeholders plus a matching parameter list.
 */
using System.Linq;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace MidaDex.Data;

public sealed class LogReader : IAsyncDisposable
{
    /// <summary>
    /// Shared by all methods; created in the constructor but opened only on first use.
    /// </summary>
    private readonly SqliteConnection _conn;
    private bool _initialized;
    /// <summary>
    /// One slot, so only one method at a time issues commands on _conn.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LogReader(IOptions<MidaDexOptions> opts)
    {
        // Creating the connection does not open it; EnsureOpenAsync does that.
        _conn = new SqliteConnection(opts.Value.ConnectionString);
    }

    private async Task EnsureOpenAsync(CancellationToken ct)
    {
        // Callers hold _gate, so this check and the assignment at the end do not race.
        if (_initialized) return;
        if (_conn.State != System.Data.ConnectionState.Open)
            await _conn.OpenAsync(ct);

        await using var pragma = _conn.CreateCommand();
        // busy_timeout waits up to 5000 ms for a lock instead of failing at once. A negative
        // cache_size is in KiB, so this gives about 20000 KiB of page cache. temp_store keeps
        // temporary tables and indices in memory.
        pragma.CommandText = """
            PRAGMA busy_timeout=5000;
            PRAGMA temp_store=MEMORY;
            PRAGMA cache_size=-20000;
            """;
        await pragma.ExecuteNonQueryAsync(ct);
        _initialized = true;
    }

    public async Task<LogPage> GetPageAsync(LogQueryParams q, CancellationToken ct = default)
    {
        // Acquired before the try, so a cancelled wait throws without releasing a slot it never
        // took.
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);

            var (whereBase, baseParams) = BuildWhere(q);

            // Keeps the LIMIT in range: a PageSize of 0 becomes 1, and 10000 becomes 5000.
            var pageSize = Math.Clamp(q.PageSize, 1, 5000);
            var where = whereBase;
            // Copied so the BeforeId parameter goes only into the page query, while baseParams
            // stays as it was for the count.
            var paramList = new List<(string key, object value)>(baseParams);

            // Keyset paging: rows come newest Id first, so the next page passes the smallest Id of
            // this one. If a page ends at Id 951, BeforeId 951 returns 950 downward.
            if (q.BeforeId is { } beforeId)
            {
                where = string.IsNullOrEmpty(where) ? "WHERE Id < $beforeId" : where + " AND Id < $beforeId";
                paramList.Add(("$beforeId", beforeId));
            }

            var entries = new List<LogEntry>(pageSize);

            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = $"""
                    SELECT Id, Timestamp, Level, Message, Exception, SourceContext, LogSource, Properties, App
                    FROM LogEntries
                    {where}
                    ORDER BY Id DESC
                    LIMIT $limit
                    """;
            foreach (var (key, value) in paramList) cmd.Parameters.AddWithValue(key, value);
            cmd.Parameters.AddWithValue("$limit", pageSize);

            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            // Ordinals follow the SELECT list. Level, Message and App are read without a null
            // check, while the other text columns map DBNull to null.
            while (await rdr.ReadAsync(ct))
                entries.Add(new LogEntry
                {
                    Id = rdr.GetInt64(0),
                    Timestamp = rdr.GetDateTime(1),
                    Level = rdr.GetString(2),
                    Message = rdr.GetString(3),
                    Exception = rdr.IsDBNull(4) ? null : rdr.GetString(4),
                    SourceContext = rdr.IsDBNull(5) ? null : rdr.GetString(5),
                    LogSource = rdr.IsDBNull(6) ? null : rdr.GetString(6),
                    Properties = rdr.IsDBNull(7) ? null : rdr.GetString(7),
                    App = rdr.GetString(8)
                });

            var filteredTotal = (long)entries.Count;
            await using (var cmd2 = _conn.CreateCommand())
            {
                // Uses whereBase, not where, so the total counts every row matching the filters
                // across all pages, not only those older than BeforeId.
                cmd2.CommandText = $"SELECT COUNT(*) FROM LogEntries {whereBase}";
                foreach (var (key, value) in baseParams) cmd2.Parameters.AddWithValue(key, value);
                using var countCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source cancels after three seconds or when ct does. Either way the
                // catch below keeps the page's row count, so a slow COUNT does not hold up the
                // page.
                countCts.CancelAfter(TimeSpan.FromSeconds(3));
                try
                {
                    var res = await cmd2.ExecuteScalarAsync(countCts.Token);
                    filteredTotal = Convert.ToInt64(res);
                }
                catch (OperationCanceledException)
                {
                    // Count timed out; keep filteredTotal at the number of rows on this page.
                }
            }

            return new LogPage(entries, filteredTotal);
        }
        finally { _gate.Release(); }
    }

    public async Task<LogStats> GetStatsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);

            // Rolling 24-hour window back from the current UTC time.
            var since24 = DateTime.UtcNow.AddDays(-1);
            var stats = new LogStats();

            await using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT Level, COUNT(*) FROM LogEntries
                    WHERE Timestamp >= $since
                    GROUP BY Level
                    """;
                cmd.Parameters.AddWithValue("$since", since24);
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                while (await rdr.ReadAsync(ct))
                {
                    var lv = rdr.GetString(0);
                    var levelCount = rdr.GetInt64(1);
                    // Error and Fatal add into one total. Other levels, such as Debug, match none
                    // of the branches and are not counted.
                    var isErrorLevel = lv == "Error" || lv == "Fatal";
                    if (isErrorLevel)
                        stats.Errors24h += levelCount;
                    else if (lv == "Warning")
                        stats.Warnings24h += levelCount;
                    else if (lv == "Information")
                        stats.Infos24h += levelCount;
                }
            }

            await using (var cmd2 = _conn.CreateCommand())
            {
                // Integer division truncates: 3000 pages of 4096 bytes is 12,288,000 bytes, about
                // 11.7 MiB, reported as 11.
                cmd2.CommandText = "SELECT (page_count * page_size) / 1024 / 1024 FROM pragma_page_count(), pragma_page_size()";
                var res = await cmd2.ExecuteScalarAsync(ct);
                stats.DbSizeMb = Convert.ToInt64(res);
            }

            return stats;
        }
        finally { _gate.Release(); }
    }

    public async Task<LogCapacity> GetCapacityAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);

            // Growth is measured over the last week.
            var now = DateTime.UtcNow;
            // Both values come from one UtcNow read, so MeasuredUtc and the 7-day cutoff agree.
            var since = now.AddDays(-7);
            var capacity = new LogCapacity { MeasuredUtc = now };

            // Byte math from the file's own pager counters. data = live (used) pages,
            // file = every allocated page, empty space included.
            await using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT p.page_count, f.freelist_count, s.page_size FROM pragma_page_count() p, pragma_freelist_count() f, pragma_page_size() s";
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                if (await rdr.ReadAsync(ct))
                {
                    var pages = rdr.GetInt64(0);
                    var free = rdr.GetInt64(1);
                    var pageSize = rdr.GetInt64(2);
                    capacity.FileBytes = pages * pageSize;
                    // Freelist pages are allocated but unused. For example, 1000 pages with 100
                    // free at 4096 bytes each gives FileBytes 4,096,000 and DataBytes 3,686,400.
                    // Max keeps the result from going below zero.
                    capacity.DataBytes = Math.Max(0, (pages - free)) * pageSize;
                }
            }

            // Single scan: oldest row, row count, content-byte totals, and the 7-day content-byte
            // sum as a conditional aggregate.
            await using (var cmd = _conn.CreateCommand())
            {
                // SUM over no rows is NULL, so the outer COALESCE makes an empty table report 0.
                // The inner COALESCE on Exception and Properties keeps a NULL column from making
                // the whole row's sum NULL.
                cmd.CommandText = """
                    SELECT MIN(Timestamp), COUNT(*),
                           COALESCE(SUM(LENGTH(Message) + COALESCE(LENGTH(Exception), 0) + COALESCE(LENGTH(Properties), 0)), 0),
                           COALESCE(SUM(CASE WHEN Timestamp >= $since
                                             THEN LENGTH(Message) + COALESCE(LENGTH(Exception), 0) + COALESCE(LENGTH(Properties), 0)
                                             ELSE 0 END), 0)
                    FROM LogEntries
                    """;
                cmd.Parameters.AddWithValue("$since", since);
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                if (await rdr.ReadAsync(ct))
                {
                    // MIN is NULL on an empty table, and a value that does not parse leaves
                    // OldestUtc unset. Parsed values are assumed and kept as UTC.
                    if (!rdr.IsDBNull(0) && DateTime.TryParse(rdr.GetString(0), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var oldest))
                        capacity.OldestUtc = oldest;
                    capacity.Rows = rdr.GetInt64(1);
                    capacity.ContentBytes = rdr.GetInt64(2);
                    capacity.ContentBytesLast7Days = rdr.GetInt64(3);
                }
            }

            // Table missing or empty row: treat as no cap.
            await using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT MaxMegabytes FROM LogSettings WHERE Id = 1";
                try
                {
                    var val = await cmd.ExecuteScalarAsync(ct);
                    // A missing row gives null and a NULL column gives DBNull; both become 0.
                    capacity.MaxMegabytes = val is null or DBNull ? 0 : Convert.ToInt64(val);
                }
                catch (SqliteException)
                {
                    capacity.MaxMegabytes = 0;
                }
            }

            return capacity;
        }
        finally { _gate.Release(); }
    }

    public async Task<List<string>> GetSourcesAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);
            // Sized for the two queries below, each capped at 250 rows.
            var result = new List<string>(500);

            await using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT DISTINCT LogSource FROM LogEntries
                    WHERE LogSource IS NOT NULL
                    ORDER BY LogSource LIMIT 250
                    """;
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                while (await rdr.ReadAsync(ct))
                    if (!rdr.IsDBNull(0)) result.Add(rdr.GetString(0));
            }

            await using (var cmd = _conn.CreateCommand())
            {
                // Only rows without a LogSource contribute a SourceContext, matching how
                // BuildWhere's source filter treats them.
                cmd.CommandText = """
                    SELECT DISTINCT SourceContext FROM LogEntries
                    WHERE LogSource IS NULL AND SourceContext IS NOT NULL
                    ORDER BY SourceContext LIMIT 250
                    """;
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                while (await rdr.ReadAsync(ct))
                    if (!rdr.IsDBNull(0))
                    {
                        var typeName = rdr.GetString(0);
                        var friendly = LogSourceRegistry.Resolve(typeName);
                        // When the registry returns no friendly label, the raw type name is listed
                        // instead.
                        result.Add(friendly ?? typeName);
                    }
            }

            // Merges both lists: a friendly label equal to a declared LogSource appears once. The
            // result is sorted again and capped at 500.
            return result
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .OrderBy(s => s)
                .Take(500)
                .ToList();
        }
        finally { _gate.Release(); }
    }

    public async Task<List<string>> GetAppsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);
            var result = new List<string>();
            await using var cmd = _conn.CreateCommand();
            // Empty strings are excluded in SQL, and the loop's null check mirrors the WHERE
            // clause.
            cmd.CommandText = "SELECT DISTINCT App FROM LogEntries WHERE App IS NOT NULL AND App != '' ORDER BY App";
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
                if (!rdr.IsDBNull(0)) result.Add(rdr.GetString(0));
            return result;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Errors from closing the connection are swallowed so the semaphore is still disposed.
        try { await _conn.DisposeAsync(); } catch { /* best effort */ }
        _gate.Dispose();
    }

    // ---------------------- helpers ----------------------

    /// <summary>
    /// Builds the WHERE clause and bound parameters from user filters.
    /// Every user value is passed as a parameter, never pasted into the SQL text.
    /// </summary>
    private static (string clause, List<(string key, object value)> parameters) BuildWhere(LogQueryParams q)
    {
        var clauses = new List<string>();
        var parms = new List<(string key, object value)>();

        if (q.Since is { } since)
        {
            clauses.Add("Timestamp >= $since");
            parms.Add(("$since", since));
        }

        // An empty list adds no level clause, and so does a list of six or more, so all levels are
        // returned. Two levels produce Level IN ($lvl0,$lvl1).
        if (q.Levels is { Count: > 0 and < 6 } levels)
        {
            var names = string.Join(",", levels.Select((_, i) => $"$lvl{i}"));
            clauses.Add($"Level IN ({names})");
            for (int i = 0; i < levels.Count; i++)
                parms.Add(($"$lvl{i}", levels[i]));
        }

        // Same pattern as levels but with no upper limit: one $appN placeholder per entry.
        if (q.AppFilters is { Count: > 0 } apps)
        {
            var names = string.Join(",", apps.Select((_, i) => $"$app{i}"));
            clauses.Add($"App IN ({names})");
            for (int i = 0; i < apps.Count; i++)
                parms.Add(($"$app{i}", apps[i]));
        }

        if (q.PropertyFilters is { Count: > 0 })
        {
            int pi = 0;
            foreach (var kv in q.PropertyFilters)
            {
                var (keyRaw, valRaw) = kv;
                // Blank pairs are skipped but still advance pi, so $pkN and $pvN follow each
                // pair's position. With pairs blank, A, B, the placeholders are $pk1/$pv1 and
                // $pk2/$pv2.
                if (string.IsNullOrWhiteSpace(keyRaw) || string.IsNullOrWhiteSpace(valRaw))
                {
                    pi++;
                    continue;
                }
                var pkParam = $"$pk{pi}";
                var pvParam = $"$pv{pi}";
                // The key is bound as a parameter and joined onto '$.' inside SQL to form the JSON
                // path, so a key of userId reads $.userId from Properties.
                clauses.Add($"json_extract(Properties, '$.' || {pkParam}) LIKE {pvParam}");
                parms.Add((pkParam, keyRaw));
                // The trailing % makes this a prefix match: a value of 42 matches 42 and 420.
                parms.Add((pvParam, valRaw + "%"));
                pi++;
            }
        }

        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            // Substring match on the message and, when present, the exception text.
            clauses.Add("(Message LIKE $search OR (Exception IS NOT NULL AND Exception LIKE $search))");
            // Trimmed and wrapped in % on both sides; the one $search placeholder serves both LIKE
            // tests.
            parms.Add(("$search", "%" + q.Search.Trim() + "%"));
        }

        if (!string.IsNullOrWhiteSpace(q.SourceFilter))
        {
            // Facets filter by the friendly label. Rows that declared a LogSource
            // are matched directly. Otherwise the filter is a friendly label for a known
            // component: match every type alias behind it, limited to rows
            // without a LogSource.
            var aliases = LogSourceRegistry.GetTypeNamesByFriendly(q.SourceFilter);
            // Registry aliases were found, so the label can match a declared LogSource, or these
            // type names on rows without a LogSource. With two aliases the clause ends in IN
            // ($sctx0,$sctx1).
            if (aliases.Count > 0)
            {
                var names = string.Join(",", aliases.Select((_, i) => $"$sctx{i}"));
                clauses.Add($"(LogSource = $sfilter OR (LogSource IS NULL AND SourceContext IN ({names})))");
                parms.Add(("$sfilter", q.SourceFilter));
                int i = 0;
                foreach (var alias in aliases) parms.Add(($"$sctx{i++}", alias));
            }
            else
            {
                // No aliases were found, so the text is compared as-is against either column.
                clauses.Add("(LogSource = $sfilter OR SourceContext = $sfilter)");
                parms.Add(("$sfilter", q.SourceFilter));
            }
        }

        // Returns an empty string rather than a bare WHERE when no filter applies. GetPageAsync
        // relies on that when adding the BeforeId condition.
        var clause = clauses.Count == 0 ? "" : "WHERE " + string.Join(" AND ", clauses);
        return (clause, parms);
    }
}

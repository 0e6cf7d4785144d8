/*
 * Wires the logging library into a host. AddMidaDex binds options, registers the EF Core SQLite
 * context factory, the reader and the background services, and prepares the database file and
 * schema immediately during registration. UseMidaDex configures Serilog on a host from the
 * registered options, while AddMidaDexLogging builds a standalone Serilog logger for an
 * ILoggingBuilder without the container. Both Serilog pipelines admit every level up front and
 * leave level decisions to DynamicLevelFilter, writing to the console and to DbLogSink. Configured
 * level overrides are completed with MidaDexOptions.DefaultOverrides before use, and configured
 * entries take precedence.
 */
using MidaDex.Data;
using MidaDex.Services;
using MidaDex.Sinks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;

namespace MidaDex;

public static class MidaDexExtensions
{
    public static IServiceCollection AddMidaDex(
        this IServiceCollection services, IConfiguration config)
    {
        var section = config.GetSection(MidaDexOptions.SectionName);
        services.Configure<MidaDexOptions>(section);
        // Post-configure actions run after the Configure actions, so the default overrides are
        // merged in even when other code also configures these options.
        services.PostConfigure<MidaDexOptions>(MergeDefaultOverrides);

        // The options are read a second time here because the connection string is needed now,
        // before the service provider exists.
        var opts = section.Get<MidaDexOptions>() ?? new MidaDexOptions();
        MergeDefaultOverrides(opts);
        // Creates the database file's folder first, because SQLite cannot create a file inside a
        // missing directory and the schema step below would then fail.
        SciezkaDziennika.PrzygotujKatalog(opts.ConnectionString);

        services.AddDbContextFactory<LogDbContext>(o => o.UseSqlite(opts.ConnectionString));
        services.AddSingleton<LogReader>();
        services.AddHostedService<LogFlushService>();
        services.AddHostedService<LogRetentionService>();

        // Schema work runs synchronously during registration, so the tables exist before the host
        // is built.
        EnsureSchemaAndPragmas(opts.ConnectionString);
        // Builds the type-to-friendly-name map once per process, so repeated AddMidaDex calls do
        // not rescan.
        LogSourceRegistry.ScanLoadedOnce();

        return services;
    }

    /// <summary>
    /// Adds each default prefix the options lack, and existing entries win. For example, a
    /// configured Microsoft = Information keeps Information instead of the default Warning.
    /// </summary>
    private static void MergeDefaultOverrides(MidaDexOptions opts)
    {
        foreach (var (prefix, level) in MidaDexOptions.DefaultOverrides)
            if (!opts.LevelOverrides.ContainsKey(prefix))
                opts.LevelOverrides[prefix] = level;
    }

    private static void EnsureSchemaAndPragmas(string connectionString)
    {
        try
        {
            using var conn = new SqliteConnection(connectionString);
            conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    PRAGMA journal_mode=WAL;
                    PRAGMA synchronous=NORMAL;
                    PRAGMA busy_timeout=5000;";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS LogEntries (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Timestamp TEXT NOT NULL,
                        Level TEXT NOT NULL,
                        Message TEXT NOT NULL,
                        Exception TEXT NULL,
                        SourceContext TEXT NULL,
                        LogSource TEXT NULL,
                        Properties TEXT NULL,
                        App TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_LogEntries_Timestamp ON LogEntries(Timestamp);
                    CREATE INDEX IF NOT EXISTS IX_LogEntries_Level ON LogEntries(Level);
                    CREATE INDEX IF NOT EXISTS IX_LogEntries_SourceContext ON LogEntries(SourceContext);
                    CREATE TABLE IF NOT EXISTS LogSettings (
                        Id INTEGER PRIMARY KEY,
                        Days INTEGER NOT NULL,
                        MaxRows INTEGER NOT NULL,
                        MaxMegabytes INTEGER NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    );";
                cmd.ExecuteNonQuery();
            }

            // Backfill: add LogSource column on legacy DBs that predate it.
            var hasLogSource = false;
            using (var cmd = conn.CreateCommand())
            {
                // table_info yields one row per column, and its name field is compared
                // case-insensitively to detect LogSource.
                cmd.CommandText = "PRAGMA table_info(LogEntries);";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    if (string.Equals(r["name"]?.ToString(), "LogSource", StringComparison.OrdinalIgnoreCase))
                    { hasLogSource = true; break; }
            }
            if (!hasLogSource)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE LogEntries ADD COLUMN LogSource TEXT NULL; CREATE INDEX IF NOT EXISTS IX_LogEntries_LogSource ON LogEntries(LogSource);";
                cmd.ExecuteNonQuery();
            }
            // Runs unconditionally so that a database which already had LogSource but lacked its
            // index gets one; IF NOT EXISTS makes it a no-op otherwise.
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_LogEntries_LogSource ON LogEntries(LogSource);";
                cmd.ExecuteNonQuery();
            }
        }
        catch
        {
        }
    }

    public static IHostBuilder UseMidaDex(
        this IHostBuilder host,
        Action<LoggerConfiguration>? dodatkowo = null)
    {
        host.UseSerilog((context, services, cfg) =>
        {
            // The filter receives the monitor itself rather than a snapshot, while the sink gets
            // the AppName that is current when the logger is built.
            var opts = services.GetRequiredService<IOptionsMonitor<MidaDexOptions>>();
            var initial = opts.CurrentValue;

            // The minimum level is Verbose so that no event is dropped before DynamicLevelFilter
            // sees it.
            cfg.MinimumLevel.Verbose()
               .Enrich.FromLogContext()
               .Filter.With(new DynamicLevelFilter(opts))
               .WriteTo.Console(
                   outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
               .WriteTo.Sink(new DbLogSink(initial.AppName));

            // Caller additions run last, after the console and database sinks are attached.
            dodatkowo?.Invoke(cfg);
        });
        return host;
    }

    public static ILoggingBuilder AddMidaDexLogging(
        this ILoggingBuilder logging,
        IConfiguration config,
        string appName,
        Action<MidaDexOptions>? configure = null)
    {
        // Options come straight from configuration, so PostConfigure does not apply here. The
        // merge and the caller's callback are applied by hand, with the callback last so it can
        // change any merged value.
        var opts = config.GetSection(MidaDexOptions.SectionName).Get<MidaDexOptions>()
                   ?? new MidaDexOptions();
        MergeDefaultOverrides(opts);
        configure?.Invoke(opts);

        // Microsoft.Extensions.Logging filters before Serilog does, so its floor is set to the
        // lowest configured level to let those events reach the Serilog filter.
        logging.SetMinimumLevel(LowestConfiguredLevel(opts));

        var slogger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.FromLogContext()
            .Filter.With(new DynamicLevelFilter(opts))
            .WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Sink(new DbLogSink(appName))
            .CreateLogger();

        // Also replaces the global static Serilog logger, and dispose: true hands disposal of this
        // logger to the logging provider.
        Log.Logger = slogger;
        logging.AddSerilog(slogger, dispose: true);

        return logging;
    }

    /// <summary>
    /// Returns the most verbose level among DefaultLevel, AppLevel and all overrides, skipping
    /// names that fail to parse. With the defaults (Warning, Information, and overrides down to
    /// Information) the result is Information. Serilog's Verbose to Fatal and LogLevel's Trace to
    /// Critical share the values 0 to 5, so the cast maps level to level. If nothing parses, Trace
    /// is returned.
    /// </summary>
    private static LogLevel LowestConfiguredLevel(MidaDexOptions opts)
    {
        LogEventLevel? lowest = null;
        void Consider(string? name)
        {
            if (!Enum.TryParse<LogEventLevel>(name, true, out var serilog)) return;
            if (lowest is null || serilog < lowest.Value) lowest = serilog;
        }
        Consider(opts.DefaultLevel);
        Consider(opts.AppLevel);
        foreach (var lvl in opts.LevelOverrides.Values) Consider(lvl);
        return lowest.HasValue ? (LogLevel)(int)lowest.Value : LogLevel.Trace;
    }
}

/*
 * A Serilog sink turns each event into a LogEntry, flattens its properties to strings and tags it
 * with a LogSource. It then only enqueues the entry on the static LogQueue; LogFlushService drains
 * that queue into the database in batches. DynamicLevelFilter decides per event whether it passes,
 * reading the options on every call. With the monitor constructor, option reloads take effect
 * without a restart.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MidaDex.Data;
using Microsoft.Extensions.Options;
using Serilog.Core;
using Serilog.Events;

namespace MidaDex.Sinks;

/// <summary>
/// appName is stamped into the App column of every entry this sink emits.
/// </summary>
internal sealed class DbLogSink(string appName) : ILogEventSink
{
    private readonly string _appName = appName;

    public void Emit(LogEvent logEvent)
    {
        var dict = new Dictionary<string, string>(logEvent.Properties.Count);
        string? sourceContext = null;
        foreach (var kv in logEvent.Properties)
        {
            // Scalar strings render with surrounding quotes, so the quotes are trimmed; for
            // example "Api" becomes Api. Structured values keep their rendered text.
            var val = kv.Value.ToString().Trim('"');
            dict[kv.Key] = val;
            if (kv.Key == "SourceContext") sourceContext = val;
        }

        // Klasyfikacja wg SourceContext rejestrowana ręcznie (patrz LogSourceRegistry).
        // Nieznana klasa nie dostaje LogSource.
        var logSource = LogSourceRegistry.Resolve(sourceContext);
        // LogSource is also written into the Properties JSON; when the registry returns null the
        // key is left out.
        if (logSource != null) dict["LogSource"] = logSource;

        // Wpis wchodzi do bufora w pamięci; do SQLite zapisuje go LogFlushService.
        LogQueue.Enqueue(new LogEntry
        {
            Timestamp = logEvent.Timestamp.UtcDateTime,
            Level = logEvent.Level.ToString(),
            Message = logEvent.RenderMessage(),
            Exception = logEvent.Exception?.ToString(),
            SourceContext = sourceContext,
            LogSource = logSource,
            Properties = dict.Count == 0 ? null : JsonSerializer.Serialize(dict),
            App = _appName,
        });
    }
}

// Kolejka buforująca wpisy logu w pamięci. Emit tylko wrzuca wpis do `ConcurrentQueue`,
// a procesor w tle (LogFlushService) zapisuje je do SQLite w batchach.
internal static class LogQueue
{
    /// <summary>
    /// Any number of sinks may enqueue concurrently; the flush service is the consumer.
    /// </summary>
    public static readonly ConcurrentQueue<LogEntry> Pending = new();
    public static void Enqueue(LogEntry e) => Pending.Enqueue(e);
}

internal sealed class DynamicLevelFilter : ILogEventFilter
{
    private readonly Func<MidaDexOptions> _getOpts;

    public DynamicLevelFilter(IOptionsMonitor<MidaDexOptions> monitor) : this(() => monitor.CurrentValue) { }
    /// <summary>
    /// The snapshot constructor fixes the options for the filter's lifetime.
    /// </summary>
    public DynamicLevelFilter(MidaDexOptions snapshot) : this(() => snapshot) { }

    private DynamicLevelFilter(Func<MidaDexOptions> getOpts) => _getOpts = getOpts;

    public bool IsEnabled(LogEvent logEvent)
    {
        var opts = _getOpts();
        // A missing or unparseable DefaultLevel falls back to Information.
        var def = ParseLevel(opts.DefaultLevel, LogEventLevel.Information);

        string? source = null;
        if (logEvent.Properties.TryGetValue("SourceContext", out var sc))
            source = sc.ToString().Trim('"');

        var level = GetLevelFor(opts, source, def);
        // Level enum values ascend from Verbose to Fatal, so an event passes when it is at or
        // above the resolved minimum.
        return (int)logEvent.Level >= (int)level;
    }

    // Override per klasa -> najdłuższy pasujący prefix, potem per aplikacja (AppNamespace), potem default.
    // Wyjatki (Override) sa sprawdzane najpierw i moga obnizyc poziom niezaleznie od AppLevel.
    private static LogEventLevel GetLevelFor(MidaDexOptions opts, string? source, LogEventLevel def)
    {
        // Events without a SourceContext always use the default level.
        if (string.IsNullOrEmpty(source)) return def;

        if (opts.LevelOverrides.Count > 0)
        {
            var key = source;
            // The prefix loop tries the full name, then drops one segment at a time: A.B.C, then
            // A.B, then A. It stops when no dot is left. An override whose value does not parse is
            // skipped, and a shorter prefix is tried.
            while (true)
            {
                if (opts.LevelOverrides.TryGetValue(key, out var lvl) && Enum.TryParse(lvl, true, out LogEventLevel parsed))
                    return parsed;
                var cut = key.LastIndexOf('.');
                if (cut <= 0) break;
                key = key[..cut];
            }
        }

        // An AppLevel that does not parse disables the namespace rule entirely.
        if (!string.IsNullOrEmpty(opts.AppNamespace) && Enum.TryParse(opts.AppLevel, true, out LogEventLevel appLevel))
        {
            // With AppNamespace "MidaDex", both MidaDex and MidaDex.Web match, but MidaDexTools
            // does not.
            foreach (var ns in opts.AppNamespace.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (source.StartsWith(ns + ".", StringComparison.Ordinal) || source.Equals(ns, StringComparison.Ordinal))
                    return appLevel;
        }

        return def;
    }

    /// <summary>
    /// Parsing ignores case, so "warning" and "Warning" give the same level.
    /// </summary>
    private static LogEventLevel ParseLevel(string? s, LogEventLevel fallback)
        => Enum.TryParse(s, true, out LogEventLevel parsed) ? parsed : fallback;
}

/*
 * Holds the settings bound from the MidaDex configuration section, with defaults for the SQLite
 * connection, log levels, UI, extra property columns and retention.
 */
using System.Collections.Generic;

namespace MidaDex;

public sealed class MidaDexOptions
{
    public const string SectionName = "MidaDex";

    /// <summary>
    /// A case-insensitive prefix-to-level map that MidaDexExtensions merges into LevelOverrides for
    /// every prefix the configuration leaves out.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultOverrides =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft"] = "Warning",
            ["System"] = "Warning",
            ["Microsoft.Hosting.Lifetime"] = "Information",
            ["Microsoft.EntityFrameworkCore"] = "Warning",
            // Browse-level Kestrel/HTTP noise: only Fatal survives by default.
            ["Microsoft.AspNetCore"] = "Warning",
            ["Microsoft.AspNetCore.Server.Kestrel"] = "Fatal",
            ["Microsoft.AspNetCore.Diagnostics.ExceptionHandlerMiddleware"] = "Fatal",
            ["Serilog.AspNetCore.RequestLoggingMiddleware"] = "Fatal"
        };

    public bool InteractiveServer { get; set; } = false;
    /// <summary>
    /// The DataSource is relative, so SciezkaDziennika resolves it against the current directory
    /// and creates the Data folder.
    /// </summary>
    public string ConnectionString { get; set; } = "DataSource=Data/logs.db;Cache=Shared";
    public string DefaultLevel { get; set; } = "Warning";
    public string AppNamespace { get; set; } = "AB";
    public string AppLevel { get; set; } = "Information";
    public string AppName { get; set; } = "App";
    public int FlushIntervalSeconds { get; set; } = 1;
    public bool EnableUi { get; set; } = true;
    public string UiRoles { get; set; } = "";

    /// <summary>
    /// Starts as a case-insensitive copy of DefaultOverrides, so an options object that was never
    /// bound already carries every default.
    /// </summary>
    public Dictionary<string, string> LevelOverrides { get; set; } =
        new(DefaultOverrides, StringComparer.OrdinalIgnoreCase);

    public sealed class PropertyColumn
    {
        public string Property { get; set; } = "";
        public string Header { get; set; } = "";
        public string? Format { get; set; }
    }

    public List<PropertyColumn> PropertyColumns { get; set; } = new();

    /// <summary>
    /// Days, MaxRows and MaxMegabytes match the columns of the LogSettings table created at
    /// startup.
    /// </summary>
    public sealed class RetentionOptions
    {
        public int Days { get; set; } = 30;
        public long MaxRows { get; set; } = 100_000;
        public long MaxMegabytes { get; set; } = 1024;
        public int IntervalMinutes { get; set; } = 60;
    }

    public RetentionOptions Retention { get; set; } = new();
}

namespace MidaDex.Data;

public sealed record LogPage(List<LogEntry> Entries, long FilteredTotal);

public sealed class LogStats
{
    public long Errors24h { get; set; }
    public long Warnings24h { get; set; }
    public long Infos24h { get; set; }
    public long DbSizeMb { get; set; }
}

public sealed class LogCapacity
{
    public DateTime MeasuredUtc { get; set; }
    public DateTime? OldestUtc { get; set; }
    public long FileBytes { get; set; }
    public long DataBytes { get; set; }
    public long Rows { get; set; }
    public long ContentBytes { get; set; }
    public long ContentBytesLast7Days { get; set; }
    public long MaxMegabytes { get; set; }
}

/*
 * One stored log row built from a Serilog event; Timestamp is UTC and Properties holds the event's
 * properties as a JSON object of strings.
 */
namespace MidaDex.Data;

public class LogEntry
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Exception { get; set; }
    public string? SourceContext { get; set; }
    public string? LogSource { get; set; }
    public string? Properties { get; set; }
    public string App { get; set; } = "";
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvoTor.Guard.Models;

public sealed class GuardConfig
{
    [JsonPropertyName("useBeta")] public bool UseBeta { get; set; } = false;

    /// <summary>
    /// Matches the port in AppState.DefaultBrowserUrl.
    /// </summary>
    [JsonPropertyName("appPort")] public int AppPort { get; set; } = 5020;

    /// <summary>
    /// Godzina rozpoczęcia okna nocnego (0-23). -1 = nie wylosowano jeszcze.
    /// </summary>
    [JsonPropertyName("serviceUpdateCheckHour")] public int ServiceUpdateCheckHour { get; set; } = -1;

    /// <summary>
    /// Minuta rozpoczęcia okna nocnego (0-59). -1 = nie wylosowano jeszcze.
    /// </summary>
    [JsonPropertyName("serviceUpdateCheckMinute")] public int ServiceUpdateCheckMinute { get; set; } = -1;

    /// <summary>
    /// Godziny „nocne" do losowania `ServiceUpdateCheckHour`.
    /// </summary>
    public static readonly int[] NightWindowHours = [20, 21, 22, 23, 0, 1, 2, 3];

    [JsonPropertyName("logRetentionDays")] public int LogRetentionDays { get; set; } = 30;
    [JsonPropertyName("logMaxSizeMb")] public int LogMaxSizeMb { get; set; } = 10;

    [JsonPropertyName("runMode")] public string RunMode { get; set; } = "";

    /// <summary>
    /// Case-insensitive binding lets a hand-edited "AppPort" key load as well.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Bezpiecznie wczytuje GuardConfig; zwraca domyślny GuardConfig w przypadku błędu.</summary>
    public static GuardConfig Load(string path) => TryLoad(path) ?? new GuardConfig();

    /// <summary>
    /// Returns null only on a read or parse error. A missing file, an empty file or JSON null all
    /// give defaults, which lets callers tell "unreadable" from "absent".
    /// </summary>
    private static GuardConfig? TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path)) return new GuardConfig();
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return new GuardConfig();
            return JsonSerializer.Deserialize<GuardConfig>(json, _json) ?? new GuardConfig();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Jeśli GuardConfig nie ma zapisanych godzin wejścia w nocny update, wylosuje je
    /// (tylko `ServiceUpdateCheckHour` z nocnych, `ServiceUpdateCheckMinute` dowolna) i zapisuje.
    /// Zwraca wczytany/uzupełniony GuardConfig.
    /// </summary>
    public static GuardConfig EnsureUpdateTimeDrawn(string path)
    {
        var loaded = TryLoad(path);
        var cfg = loaded ?? new GuardConfig();
        var changed = false;
        // Any hour outside 0–23, including the -1 default, is redrawn from NightWindowHours only.
        if (cfg.ServiceUpdateCheckHour is < 0 or > 23) { cfg.ServiceUpdateCheckHour = NightWindowHours[Random.Shared.Next(NightWindowHours.Length)]; changed = true; }
        if (cfg.ServiceUpdateCheckMinute is < 0 or > 59) { cfg.ServiceUpdateCheckMinute = Random.Shared.Next(60); changed = true; }
        // Saves only when the file was readable, including when it was absent, so an unreadable
        // file is never overwritten. In that case the draw repeats on every call. Save errors are
        // ignored, and the drawn values still apply to this call.
        if (changed && loaded is not null) { try { cfg.Save(path); } catch { } }
        return cfg;
    }

    /// <summary>Zapisuje GuardConfig w ścieżce, tworząc katalogi jeśli nie istnieją.</summary>
    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // Writes to a sibling temp file and then moves it over the target. A crash mid-write
        // leaves the previous file intact rather than truncated.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, _json));
        File.Move(tmp, path, overwrite: true);
    }
}

namespace PelvoTor.Guard.Services;

public static class Logger
{
    private static readonly object _lock = new();

    public static void Log(string source, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] {message}";
        WriteLine(line);
    }

    public static void Log(string source, Exception ex)
        => WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] EXCEPTION: {ex}");

    public static void Log(string message) => Log("Guard", message);

    /// <summary>
    /// All failures are swallowed, so logging never throws to callers.
    /// </summary>
    private static void WriteLine(string line)
    {
        try
        {
            AppState.EnsureDataDir();
            lock (_lock)
            {
                File.AppendAllText(AppState.LogFile, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Przycina log.txt gdy przekracza <paramref name="maxMb"/> MB (minimum 1). Zostawia
    /// najnowsze linie do 70% limitu (~7 MB dla limitu 10 MB), żeby po trimie
    /// log nie przekroczył limitu od razu przy kolejnym zapisie.
    ///
    /// <para>Wywoływane na początku każdego cyklu pętli aktualizacji (po odczycie
    /// configu), przed pierwszym <c>Logger.Log</c> w tym cyklu.</para>
    /// </summary>
    public static void TrimToMaxSize(int maxMb)
    {
        if (maxMb < 1) maxMb = 1;
        // The long literals keep the multiplication out of int overflow for large limits.
        long maxBytes = maxMb * 1024L * 1024L;
        bool trimmed = false;
        try
        {
            if (!File.Exists(AppState.LogFile)) return;
            lock (_lock)
            {
                // Length is checked under the lock so no write can grow the file between this
                // check and the rewrite.
                if (new FileInfo(AppState.LogFile).Length <= maxBytes) return;

                // Trzymaj najświeższe linie do 70% limitu, więc następny trim
                // nie zdarzy się natychmiast przy niewielkim nowym zapisie.
                long tailBudget = (long)(maxBytes * 0.7);
                var allLines = File.ReadAllLines(AppState.LogFile);
                var tail = new List<string>();
                long tailSize = 0;
                int newline = Environment.NewLine.Length;
                for (int i = allLines.Length - 1; i >= 0; i--)
                {
                    // Rozmiar linii w bajtach + znak(i) końca linii.
                    tailSize += System.Text.Encoding.UTF8.GetByteCount(allLines[i]) + newline;
                    tail.Add(allLines[i]);
                    // The line that crosses the budget is still kept, so the tail can slightly
                    // exceed 70%, and at least one line always survives. With a 10 MB limit the
                    // budget is 7340032 bytes.
                    if (tailSize >= tailBudget) break;
                }
                tail.Reverse();

                // Piszemy do pliku .tmp, kasujemy stary log, rename .tmp→log.
                var bak = AppState.LogFile + ".tmp";
                File.WriteAllLines(bak, tail);
                // The old log is deleted first because File.Move without overwrite throws when the
                // target exists.
                File.Delete(AppState.LogFile);
                File.Move(bak, AppState.LogFile);
                trimmed = true;
            }
            // The note is written after the swap, so it lands at the end of the trimmed log.
            if (trimmed) Log("Logger", $"dziennik przyciety (limit {maxMb} MB, zachowano najnowszy ogon).");
        }
        catch
        {
            // Logger nigdy nie rzuca — padnięcie na trimie nie blokuje pracy.
        }
    }

    /// <summary>
    /// Czyta cały log.txt i zwraca ostatnie <paramref name="lines"/> linii (domyślnie 200).
    /// Czyta bez locka, z <see cref="FileShare.ReadWrite"/>, więc nie blokuje zapisów.
    /// </summary>
    public static string ReadTail(int lines = 200)
    {
        try
        {
            if (!File.Exists(AppState.LogFile)) return "(brak logów)";
            using var fs = new FileStream(AppState.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            // A trailing newline yields an empty last element, which counts toward the requested
            // lines.
            var all = sr.ReadToEnd().Split('\n');
            var tail = all.Length <= lines ? all : all[^lines..];
            return string.Join("\n", tail);
        }
        catch (Exception ex)
        {
            return "(nie udało się odczytać logu: " + ex.Message + ")";
        }
    }
}

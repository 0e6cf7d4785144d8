namespace PelvoTor.Guard.Helpers;

/// <summary>Czy bieżące konto może pisać do katalogu danych i baz SQLite (*.db) w nim.</summary>
public static class DbAccessGuard
{
    public static bool IsWritable(out string? reason)
    {
        var dir = AppState.CommonDataDir;
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, $".write-probe-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            foreach (var db in Directory.EnumerateFiles(dir, "*.db"))
            {
                using var stream = new FileStream(db, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            }
            reason = null;
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            reason = $"Brak zapisu w {dir}: {ex.Message}";
            return false;
        }
    }
}

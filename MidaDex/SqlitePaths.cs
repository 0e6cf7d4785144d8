/*
 * Resolves the file path behind a SQLite connection string and creates its folder. It returns null
 * for in-memory databases or on any failure.
 */
using Microsoft.Data.Sqlite;

namespace MidaDex;

public static class SciezkaDziennika
{
    public static string? Ustal(string? polaczenie)
    {
        if (string.IsNullOrWhiteSpace(polaczenie)) return null;
        try
        {
            var ciagiem = new SqliteConnectionStringBuilder(polaczenie).DataSource;
            if (string.IsNullOrWhiteSpace(ciagiem)) return null;
            if (ciagiem.Contains(":memory:", StringComparison.OrdinalIgnoreCase)) return null;
            if (ciagiem.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                && ciagiem.Contains("mode=memory", StringComparison.OrdinalIgnoreCase))
                return null;
            // Relative paths resolve against the current directory, so the default Data/logs.db
            // ends up under the process working folder.
            return Path.GetFullPath(ciagiem);
        }
        catch
        {
            return null;
        }
    }

    public static string? PrzygotujKatalog(string? polaczenie)
    {
        var sciezka = Ustal(polaczenie);
        if (sciezka == null) return null;
        try
        {
            var dir = Path.GetDirectoryName(sciezka);
            // A bare file name has no directory part, so no folder is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return sciezka;
        }
        catch
        {
            return null;
        }
    }
}

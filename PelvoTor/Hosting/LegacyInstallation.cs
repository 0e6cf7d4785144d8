using System.Diagnostics;
using PelvoTor.Guard;
using PelvoTor.Guard.Models;

namespace PelvoTor.Hosting;

/// <summary>
/// Poprzednia (przenośna) wersja programu, której bazę przenosi <see cref="DatabaseImport"/>:
/// odnajduje jej exe obok bazy, zamyka ją i zmienia nazwę pliku, zostawiając notatkę STARA-WERSJA-PELVOTOR.txt.
/// </summary>
public static class LegacyInstallation
{
    public const string NoteFileName = "STARA-WERSJA-PELVOTOR.txt";
    public const string RetiredSuffix = ".stara-wersja";

    /// <summary>Exe poprzedniej wersji w folderze bazy lub folder wyżej; nigdy exe tej instalacji.</summary>
    public static string? FindExe(string source, string appDir)
    {
        // The installed service exe is excluded, so an import run from inside this installation's
        // own folder never picks itself up.
        var own = Path.GetFullPath(Path.Combine(appDir, AppState.ServiceExeFileName));
        var dir = Path.GetDirectoryName(Path.GetFullPath(source));
        // Checks the database's folder and then its parent. The loop ends early when
        // GetDirectoryName returns null at the root.
        for (var level = 0; level < 2 && dir is not null; level++, dir = Path.GetDirectoryName(dir))
        {
            var exe = Path.Combine(dir, AppState.ServiceExeFileName);
            if (File.Exists(exe) && !SamePath(exe, own)) return exe;
        }
        return null;
    }

    public static void Stop(string exe, TimeSpan timeout)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (process)
            {
                string? path;
                // Reading MainModule can throw for processes this account may not inspect. Such
                // processes are skipped, not killed.
                try { path = process.MainModule?.FileName; }
                catch { continue; }
                // Only processes started from this exact exe are killed. A same-named exe running
                // from another folder is left alone.
                if (path is null || !SamePath(path, exe)) continue;

                process.Kill(entireProcessTree: true);
                if (!process.WaitForExit(timeout))
                    throw new TimeoutException("Poprzednia wersja nie zamknęła się w czasie: " + exe);
            }
        }
    }

    /// <summary>Zmienia nazwę exe (nie da się go uruchomić dwuklikiem) i zapisuje obok notatkę, jak to cofnąć.</summary>
    public static string Retire(string exe, string dbPath, int port, DateTimeOffset now)
    {
        var retired = exe + RetiredSuffix;
        // A second retirement must not overwrite the first, so a timestamp is appended, giving
        // <exe>.stara-wersja-yyyyMMdd-HHmmss.
        if (File.Exists(retired)) retired = $"{exe}{RetiredSuffix}-{now:yyyyMMdd-HHmmss}";
        File.Move(exe, retired);

        var note = string.Join(Environment.NewLine,
            $"To jest poprzednia wersja PelvoTor, wyłączona {now:yyyy-MM-dd HH:mm}.",
            $"Jej dane przeniesiono do: {dbPath}",
            $"Nowa wersja działa pod adresem http://localhost:{port}",
            "",
            "Jak to cofnąć:",
            $"zmień nazwę pliku {Path.GetFileName(retired)} z powrotem na {Path.GetFileName(exe)}.",
            "");
        // The note is written as UTF-8 without a BOM. It is overwritten each time, so it describes
        // the latest retirement.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe)!, NoteFileName), note, new System.Text.UTF8Encoding(false));
        return retired;
    }

    /// <summary>Port nowej wersji z konfiguracji straży w katalogu danych, w którym leży baza.</summary>
    public static int ReadAppPort(string dbPath)
        => GuardConfig.Load(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath))!, "guard.config.json")).AppPort;

    /// <summary>
    /// Paths compare case-insensitively on Windows and ordinally elsewhere.
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

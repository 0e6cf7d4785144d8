using System.Diagnostics;
using System.IO.Compression;
using PelvoTor.Guard;
using PelvoTor.Guard.Services;

namespace PelvoTor.Hosting;

// =============================================================================
// Samoaktualizacja aplikacji działającej jako USŁUGA WINDOWS.
//
// Pliki binarne działającej usługi są zablokowane, więc podmiana musi nastąpić
// przy zatrzymanej usłudze. Robi to osobny proces pomocniczy (PelvoTor.exe
// z argumentem --apply-service-update): zatrzymuje usługę, kopiuje pliki
// (z ponawianiem), startuje usługę i zapisuje przebieg w logu diagnostycznym.
// =============================================================================
public static class ServiceSelfUpdater
{
    public const string ApplyArg = "--apply-service-update";

    // Diag log w katalogu danych.
    private static string DiagLog => Path.Combine(AppState.CommonDataDir, "service-update.log");

    /// <summary>
    /// Logging must never break an update, so write errors are swallowed.
    /// </summary>
    private static void Stamp(string m)
    {
        try { File.AppendAllText(DiagLog, $"{DateTime.Now:o} {m}{Environment.NewLine}"); }
        catch (Exception ex) { _ = ex; }
    }

    // ---------------- PROCES POMOCNICZY (wywołany na starcie PelvoTor.exe z --apply-service-update) ----------------
    public static int RunApply(string serviceName, string srcDir, string destDir)
    {
        // Lock w katalogu docelowym: obecność = „apply w toku". Usuwany tylko po pełnym powodzeniu.
        string lockPath = Path.Combine(destDir, "svc-update.applying.lock");
        try
        {
            Stamp($"=== APPLY START svc={serviceName} src={srcDir} dst={destDir}");
            // The lock is written first so that any failure below leaves it in place for
            // HasPendingApply.
            try { File.WriteAllText(lockPath, DateTime.UtcNow.ToString("O")); }
            catch (Exception ex) { _ = ex; }

            // Validation happens before the stop, so a bad package throws while the service is
            // still running.
            PackageValidation.ValidateApplicationDirectory(srcDir);

            // 1) ZATRZYMAJ usługę i poczekaj, aż OS zwolni pliki.
            ScStop(serviceName);
            bool stopped = WaitForState(serviceName, "STOPPED", TimeSpan.FromSeconds(45));
            Stamp($"svc po stop: {(stopped ? "STOPPED" : "NIE zatrzymana w czasie")}");
            // The throw goes to the catch, which tries to start the service again and returns 2.
            if (!stopped) throw new InvalidOperationException("Usługa nie zatrzymała się. Pliki pozostają bez zmian.");

            // 2) NADPISZ pliki (skipping shared/persistent).
            (int copied, int failed) = CopyOver(srcDir, destDir);
            Stamp($"copied={copied} failed={failed}");

            // 3) WYSTARTUJ usługę.
            ScStart(serviceName);
            bool running = WaitForState(serviceName, "RUNNING", TimeSpan.FromSeconds(45));
            Stamp($"svc po start: {(running ? "RUNNING" : "NIE wstała w czasie")}");

            // 4) Posprzątaj lock tylko wtedy, gdy wszystkie pliki skopiowano i usługa działa.
            if (failed == 0 && running) { try { File.Delete(lockPath); } catch (Exception ex) { _ = ex; } }
            Stamp($"=== APPLY DONE (failed={failed})");
            // Exit codes: 0 means all files were copied and the service is running, 1 means
            // partial copy or no restart, 2 means an exception was thrown.
            return failed == 0 && running ? 0 : 1;
        }
        catch (Exception ex)
        {
            Stamp("=== APPLY ERR " + ex.Message);
            // Best-effort: spróbuj ponownie uruchomić usługę.
            try { ScStart(serviceName); } catch (Exception ex2) { _ = ex2; }
            return 2; // lock zostaje celowo.
        }
    }

    // ---------------- WYZWALANIE (z runtime'u usługi) ----------------

    /// <summary>
    /// Uruchamia pomocnika: PelvoTor.exe z katalogu źródłowego w trybie
    /// "--apply-service-update &lt;svc&gt; &lt;src&gt; &lt;dst&gt;". Helper działa jako osobny
    /// proces, więc przeżyje zatrzymanie usługi i może wystartować ją ponownie.
    ///
    /// Katalog roboczy helpera = katalog źródłowy.
    /// </summary>
    public static bool SpawnApply(string serviceName, string srcDir, string destDir)
    {
        try
        {
            string apply = Path.Combine(srcDir, "PelvoTor.exe");
            if (!File.Exists(apply)) { Stamp("SpawnApply: brak " + apply); return false; }

            // The helper runs from srcDir, so it holds none of the destination binaries it
            // overwrites.
            ProcessStartInfo psi = new(apply)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = srcDir,
                // Propagacja katalogu danych do pomocnika.
                Environment = { ["PELVOTOR_DATA_DIR"] = AppState.CommonDataDir },
            };
            // ArgumentList quotes each item separately, so paths with spaces arrive whole.
            psi.ArgumentList.Add(ApplyArg);
            psi.ArgumentList.Add(serviceName);
            psi.ArgumentList.Add(srcDir);
            psi.ArgumentList.Add(destDir);

            // The process is not awaited. True means only that the helper was started.
            Process.Start(psi);
            Stamp("SpawnApply: zlecony helper " + apply);
            return true;
        }
        catch (Exception ex)
        {
            Stamp("SpawnApply ERR " + ex.Message);
            return false;
        }
    }

    /// <summary>Czy w katalogu docelowym leży lock niedokończonego apply.</summary>
    public static bool HasPendingApply(string destDir)
    {
        string lock_ = Path.Combine(destDir, "svc-update.applying.lock");
        return File.Exists(lock_);
    }

    // --- Rekurencyjne kopiowanie z nadpisaniem, z ponawianiem per plik. Pliki ustawień,
    //     danych i logów są pomijane (ShouldPreserve). ---
    private static (int copied, int failed) CopyOver(string srcRoot, string dstRoot)
    {
        int copied = 0, failed = 0;
        foreach (string src in Directory.EnumerateFiles(srcRoot, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(srcRoot, src);
            // Files are preserved by name alone, in every subdirectory.
            if (ShouldPreserve(Path.GetFileName(src))) continue;

            string dst = Path.Combine(dstRoot, rel);
            string? dstDir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dstDir) && !Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);

            // 30 × 1 s. AV zwykle kończy w kilka sekund od stopu usługi.
            if (TryCopyWithRetry(src, dst, attempts: 30, delayMs: 1000)) copied++;
            else { failed++; Stamp("copy FAIL " + rel); }
        }
        return (copied, failed);
    }

    /// <summary>
    /// Only IO and access errors are retried. Other exceptions reach RunApply's catch. The worst
    /// case here is about 30 s per file.
    /// </summary>
    private static bool TryCopyWithRetry(string src, string dst, int attempts, int delayMs)
    {
        for (int i = 0; i < attempts; i++)
        {
            try { File.Copy(src, dst, overwrite: true); return true; }
            catch (IOException) { Thread.Sleep(delayMs); }
            catch (UnauthorizedAccessException) { Thread.Sleep(delayMs); }
        }
        return false;
    }

    private static readonly HashSet<string> _preserveNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "appsettings.json", "appsettings.Production.json", "appsettings.Development.json",
        "guard.config.json", "instance.json", "license.dat", "runtime.lock",
    };
    private static readonly string[] _preservePatterns =
    {
        "*.sqlite", "*.sqlite-*", "*.db", "*.db-*", "appsettings*.json",
        "*.log", "PelvoTor.Guard.*",
    };
    /// <summary>
    /// A name is preserved if it is in the exact list or matches any pattern.
    /// </summary>
    private static bool ShouldPreserve(string fileName)
    {
        if (_preserveNames.Contains(fileName)) return true;
        foreach (string p in _preservePatterns) if (LikePattern(fileName, p)) return true;
        return false;
    }

    // Minimalny wildcard matcher (tylko *), bez rozróżniania wielkości liter.
    private static bool LikePattern(string name, string pattern)
    {
        // Without '*', the name must match the whole pattern, ignoring case.
        if (!pattern.Contains('*')) return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
        var parts = pattern.Split('*');
        int idx = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            // Leading, trailing or doubled '*' produce empty parts that match anything. Example:
            // "*.db-*" splits to ["", ".db-", ""] and matches "data.db-wal".
            if (string.IsNullOrEmpty(p)) continue;
            if (i == 0)
            {
                if (!name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return false;
                idx = p.Length;
            }
            else if (i == parts.Length - 1)
            {
                if (!name.EndsWith(p, StringComparison.OrdinalIgnoreCase)) return false;
            }
            else
            {
                int found = name.IndexOf(p, idx, StringComparison.OrdinalIgnoreCase);
                if (found < 0) return false;
                idx = found + p.Length;
            }
        }
        return true;
    }

    // Rozpakowanie ZIP do stage/files/ i walidacja zawartości.
    public static string ExtractToStaging(string zipPath, string stagingRoot)
    {
        string filesRoot = Path.Combine(stagingRoot, "files");
        // Leftovers from an earlier package are removed so they can't mix with the new files.
        if (Directory.Exists(filesRoot)) Directory.Delete(filesRoot, recursive: true);
        Directory.CreateDirectory(filesRoot);
        ZipFile.ExtractToDirectory(zipPath, filesRoot, overwriteFiles: true);
        PackageValidation.ValidateApplicationDirectory(filesRoot);
        return filesRoot;
    }

    private static void ScStop(string svc) => RunSc("stop", svc);
    private static void ScStart(string svc) => RunSc("start", svc);

    private static bool WaitForState(string svc, string state, TimeSpan timeout)
    {
        DateTime end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            var (_, output) = RunSc("query", svc);
            // This is a substring match on the sc query text, for example "STATE : 1 STOPPED".
            if (output.Contains(state, StringComparison.OrdinalIgnoreCase)) return true;
            Thread.Sleep(1000);
        }
        return false;
    }

    private static (int exitCode, string output) RunSc(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            string so = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // Output is already read to the end. If the process has not exited, ExitCode throws
            // and the catch returns -1.
            p.WaitForExit(15000);
            return (p.ExitCode, so);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    // ---------------- OKNO AKTUALIZACJI ----------------

    /// <summary>
    /// True, gdy <c>now</c> mieści się w 60-minutowym oknie zaczynającym się o wskazanej
    /// godzinie:minucie (z przejściem przez północ). Niepoprawna godzina = 2, minuta = 0.
    /// </summary>
    public static bool IsInsideNightWindow(DateTime now, int hour, int minute)
    {
        // Out-of-range values fall back to 02:00.
        int h = hour is >= 0 and <= 23 ? hour : 2;
        int m = minute is >= 0 and <= 59 ? minute : 0;
        int nowMin = now.Hour * 60 + now.Minute;
        int targetMin = h * 60 + m;
        int delta = nowMin - targetMin;
        // Wraps across midnight. Example: start 23:30, now 00:10 gives 10 - 1410 = -1400, then
        // +1440 = 40, which is inside the window.
        delta %= 1440; if (delta < 0) delta += 1440;
        return delta < 60;
    }
}

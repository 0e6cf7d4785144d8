using System.Diagnostics;
using System.IO.Compression;

namespace PelvoTor.Guard.Services;

/// <summary>
/// Samoaktualizacja Guarda: paczkę ZIP nowej wersji (serwer wersji, aplikacja <see cref="AppState.GuardUpdateAppName"/>)
/// rozpakowuje do <c>guard-update\files</c> w katalogu danych. Działający exe jest zablokowany, więc pliki podmienia
/// skrypt <c>swap.cmd</c> po wyjściu Guarda (<see cref="TriggerSwapAndExit"/>) albo przy następnym starcie (<see cref="TryStartupSwap"/>).
/// </summary>
public sealed class GuardSelfUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static string WorkDir => Path.Combine(AppState.CommonDataDir, "guard-update");
    private static string FilesDir => Path.Combine(WorkDir, "files");
    private static string ZipPath => Path.Combine(WorkDir, "guard.zip");
    private static string PendingPath => Path.Combine(WorkDir, "pending.txt");
    private static string CurrentVersion => typeof(GuardSelfUpdateService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    private static string? ReadPending()
    {
        try { return File.Exists(PendingPath) && Directory.Exists(FilesDir) ? File.ReadAllText(PendingPath).Trim() : null; }
        catch { return null; }
    }

    /// <summary>Na starcie: gdy czeka pobrana, nowsza wersja — zleca podmianę i zwraca true (proces ma się zakończyć).</summary>
    public static bool TryStartupSwap()
    {
        var pending = ReadPending();
        if (pending is null) return false;
        if (!UpdateClient.IsNewer(pending, CurrentVersion))
        {
            try { Directory.Delete(WorkDir, recursive: true); } catch (Exception ex) { Logger.Log("GuardSelfUpdate", ex); }
            return false;
        }
        Logger.Log("GuardSelfUpdate", $"start: czeka wersja {pending} — podmiana po wyjściu.");
        return new GuardSelfUpdateService().TriggerSwapAndExit(force: true, autoRelaunch: true);
    }

    /// <summary>Sprawdza serwer i pobiera nowszą wersję Guarda; zwraca jej numer albo null, gdy Guard jest aktualny.</summary>
    public async Task<string?> CheckAndDownloadAsync(bool useBeta, IProgress<(long, long)>? progress = null, CancellationToken ct = default)
    {
        var check = await UpdateClient.CheckAsync(AppState.GuardUpdateAppName, CurrentVersion, useBeta, ct).ConfigureAwait(false);
        if (check.ErrorMessage != null) throw new InvalidOperationException(check.ErrorMessage);
        if (!check.UpdateAvailable || string.IsNullOrEmpty(check.DownloadUrl)) return null;
        if (ReadPending() == check.LatestVersion) return check.LatestVersion;

        Directory.CreateDirectory(WorkDir);
        using (var response = await Http.GetAsync(check.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? -1;
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = File.Create(ZipPath);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                progress?.Report((done, total));
            }
        }

        File.Delete(PendingPath);
        if (Directory.Exists(FilesDir)) Directory.Delete(FilesDir, recursive: true);
        ZipFile.ExtractToDirectory(ZipPath, FilesDir);
        if (!File.Exists(Path.Combine(FilesDir, "PelvoTor.Guard.exe")))
            throw new InvalidDataException("Paczka Guarda nie zawiera PelvoTor.Guard.exe.");
        File.Delete(ZipPath);
        File.WriteAllText(PendingPath, check.LatestVersion);
        Logger.Log("GuardSelfUpdate", $"pobrano wersję {check.LatestVersion}.");
        return check.LatestVersion;
    }

    /// <summary>
    /// Uruchamia swap.cmd, który czeka na koniec tego procesu, kopiuje pliki do katalogu Guarda i (opcjonalnie)
    /// uruchamia go ponownie. <paramref name="force"/> kończy też inne procesy Guarda, które trzymają exe.
    /// Zwraca true, gdy skrypt wystartował — wywołujący ma wtedy zakończyć proces.
    /// </summary>
    public bool TriggerSwapAndExit(bool force = false, bool autoRelaunch = false)
    {
        if (ReadPending() is null) return false;
        try
        {
            var pid = Environment.ProcessId;
            var exeDir = AppState.ExeDir.TrimEnd('\\', '/');
            var script = Path.Combine(WorkDir, "swap.cmd");
            var lines = new List<string>
            {
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
            };
            if (force) lines.Add($"taskkill /F /IM PelvoTor.Guard.exe /FI \"PID ne {pid}\" >nul 2>&1");
            lines.Add($"robocopy \"{FilesDir}\" \"{exeDir}\" /E /R:10 /W:1 >nul");
            lines.Add($"del \"{PendingPath}\"");
            if (autoRelaunch) lines.Add($"start \"\" \"{Path.Combine(exeDir, "PelvoTor.Guard.exe")}\" --tray");
            File.WriteAllLines(script, lines);

            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = WorkDir,
            });
            Logger.Log("GuardSelfUpdate", $"swap.cmd uruchomiony (force={force}, relaunch={autoRelaunch}).");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("GuardSelfUpdate", ex);
            return false;
        }
    }
}

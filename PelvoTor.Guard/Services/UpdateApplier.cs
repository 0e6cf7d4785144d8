/*
 * Downloads an update ZIP into a work folder under the common data directory, checks it and
 * records its version, then installs it by extracting it, stopping the running payload, copying
 * files over the exe directory and starting the payload again. PrefetchAsync writes update.zip and
 * update.meta.json, and IsPrefetchedFor reads them back to skip a repeat download.
 * ApplyPrefetchedAsync writes applying.lock before touching anything and deletes it, with the
 * whole work folder, only after a clean copy and start. If the lock survives a crash or a failed
 * run, ResumeIfPendingAsync replays the install from the same ZIP on the next start.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace PelvoTor.Guard.Services;

/// <summary>
/// Applies an application update: download ZIP → extract → stop active
/// process (service or child) → overwrite files in the exe directory
/// (preserving user data) → start again.
/// </summary>
public static class UpdateApplier
{
    /// <summary>
    /// Exact file names that are never overwritten by the copy step. Matching is case-insensitive
    /// and uses only the file name, so the same name in any subfolder is also kept.
    /// </summary>
    private static readonly HashSet<string> _preserveFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "appsettings.json",
        "appsettings.Production.json",
        "appsettings.Development.json",
        "guard.config.json",
        "license.dat",
        "runtime.lock",
        "instance.json",
    };

    /// <summary>
    /// Wildcard names checked by LikePattern after the exact set. Any file starting with
    /// PelvoTor.Guard. in the package is skipped, as are database, log and appsettings variants.
    /// </summary>
    private static readonly string[] _preservePatterns = new[]
    {
        "*.sqlite",
        "*.sqlite-*",
        "*.db-*",
        "appsettings*.json",
        "*.db",
        "*.log",
        "PelvoTor.Guard.*",
    };

    /// <summary>
    /// Number of download tries in PrefetchAsync, also shown in its log and progress text.
    /// </summary>
    private const int DownloadAttempts = 3;

    /// <summary>
    /// Every path below lives in this one folder, so deleting it in CleanupWorkDir removes the ZIP,
    /// the metadata, the extracted files and the lock together.
    /// </summary>
    private static string WorkDir => Path.Combine(AppState.CommonDataDir, "update");
    private static string ZipPath => Path.Combine(WorkDir, "update.zip");
    private static string MetaPath => Path.Combine(WorkDir, "update.meta.json");
    private static string ExtractDir => Path.Combine(WorkDir, "files");
    private static string ApplyingLockPath => Path.Combine(WorkDir, "applying.lock");

    /// <summary>Limit czasu pojedynczej próby pobrania.</summary>
    private static readonly TimeSpan DownloadAttemptTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Czy aktualizacja dla <paramref name="version"/> jest już pobrana i gotowa do instalacji?</summary>
    public static bool IsPrefetchedFor(string version)
    {
        try
        {
            // Both the ZIP and its metadata must exist; a ZIP with no metadata never counts as
            // prefetched.
            if (!File.Exists(ZipPath) || !File.Exists(MetaPath)) return false;
            var meta = LoadMeta();
            // The version compare ignores case, so a metadata version of "1.2.0-RC" matches a
            // request for "1.2.0-rc". Unreadable metadata makes LoadMeta return null, which gives
            // false here.
            return meta is not null && string.Equals(meta.Version, version, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Pobiera paczkę aktualizacji (z retry i walidacją integralności), bez instalowania.</summary>
    public static async Task<bool> PrefetchAsync(
        string downloadUrl, string version,
        IProgress<Progress>? progress = null, CancellationToken ct = default)
    {
        // An empty or whitespace URL fails at once, before any existing download is checked.
        if (string.IsNullOrWhiteSpace(downloadUrl)) return false;

        if (IsPrefetchedFor(version))
        {
            Logger.Log("UpdateApplier.Prefetch", $"juz pobrane: wersja={version}");
            return true;
        }

        // The work folder must exist before the .part file is created; later steps that write the
        // lock depend on it too.
        Directory.CreateDirectory(WorkDir);
        Exception? lastEx = null;
        for (var attempt = 1; attempt <= DownloadAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Downloading into a separate .part file means ZipPath only ever receives an archive
            // that has passed ValidateZipIntegrity.
            var tempZip = ZipPath + ".part";
            try
            {
                Logger.Log("UpdateApplier.Prefetch", $"pobieram paczkę aktualizacji (próba {attempt}/{DownloadAttempts})");
                progress?.Report(new Progress($"Pobieranie aktualizacji (próba {attempt}/{DownloadAttempts})...", 0.0, null));

                // Each try gets its own token linked to the caller's, so a five-minute timeout
                // ends only that try, while caller cancellation ends all of them.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(DownloadAttemptTimeout);
                await DownloadAsync(downloadUrl, tempZip, progress, attemptCts.Token).ConfigureAwait(false);

                if (!ValidateZipIntegrity(tempZip, out var validationError))
                {
                    Logger.Log("UpdateApplier.Prefetch", $"proba {attempt}: ZIP uszkodzony ({validationError}) — ponawiam.");
                    SafeDelete(tempZip);
                    await BackoffAsync(attempt, ct).ConfigureAwait(false);
                    continue;
                }

                // The old ZIP is removed first because File.Move does not overwrite an existing
                // target here.
                SafeDelete(ZipPath);
                File.Move(tempZip, ZipPath);
                // Metadata is written only after the move, so IsPrefetchedFor never pairs a
                // version with a half-written archive.
                SaveMeta(new PrefetchMeta(version, DateTime.UtcNow));

                Logger.Log("UpdateApplier.Prefetch", $"OK: wersja={version} size={new FileInfo(ZipPath).Length} B");
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                SafeDelete(tempZip);
                throw;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                Logger.Log("UpdateApplier.Prefetch", $"proba {attempt}: {ex.Message}");
                SafeDelete(tempZip);
                // No wait after the last failed try; the loop ends and the method reports failure.
                if (attempt < DownloadAttempts)
                    await BackoffAsync(attempt, ct).ConfigureAwait(false);
            }
        }

        // lastEx can be null when every try failed validation instead of throwing, so the message
        // may end empty.
        Logger.Log("UpdateApplier.Prefetch", "WSZYSTKIE proby nieudane — ostatni: " + lastEx?.Message);
        return false;
    }

    /// <summary>
    /// Pobiera (z pełnym retry) i instaluje aktualizację. Kompatybilna składnia —
    /// bardziej bezpieczny jest wariant z jawną wersją i <see cref="PrefetchAsync"/>.
    /// </summary>
    public static async Task<UpdateApplyResult> ApplyAsync(
        string downloadUrl, InstallType type,
        IProgress<Progress>? progress = null, CancellationToken ct = default)
        => await ApplyAsync(downloadUrl, type, version: downloadUrl, progress, ct).ConfigureAwait(false);

    /// <summary>
    /// Downloads if needed, then installs. The version given here is what PrefetchAsync checks and
    /// stores, so a matching earlier download is reused without a network call.
    /// </summary>
    public static async Task<UpdateApplyResult> ApplyAsync(
        string downloadUrl, InstallType type, string version,
        IProgress<Progress>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
            return UpdateApplyResult.Failure("Brak URL aktualizacji.", 0, 0);

        // 1. Pobranie (retry z backoffem + walidacja ZIP).
        if (!await PrefetchAsync(downloadUrl, version, progress, ct).ConfigureAwait(false))
            return UpdateApplyResult.Failure("Nie udało się pobrać paczki aktualizacji (po 3 próbach).", 0, 0);

        // 2+. Instalacja — wspólna ścieżka z ApplyPrefetchedAsync (resume działa tak samo).
        return await ApplyPrefetchedAsync(type, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Instaluje pobraną paczkę. Jeśli proces zostanie przerwany w połowie,
    /// ResumeIfPendingAsync dokończy instalację.
    /// </summary>
    public static async Task<UpdateApplyResult> ApplyPrefetchedAsync(
        InstallType type, IProgress<Progress>? progress = null, CancellationToken ct = default)
    {
        // ZipPath is inside WorkDir, so when it exists the folder does too and the lock file below
        // can be written.
        if (!File.Exists(ZipPath))
            return UpdateApplyResult.Failure("Brak pobranej paczki — uruchom najpierw pobranie.", 0, 0);

        // Tracks whether the payload may be down; the catch blocks use it to bring the payload
        // back up after a failure.
        var stopped = false;
        try
        {
            // Oznacz ten proces aktualizacji jako "w toku" — fallback na wypadek,
            // gdyby proces zostal zabity w połowie i chcielibyśmy wznowić przy restarcie.
            var lockPath = ApplyingLockPath;
            // The lock holds the UTC start time in round-trip format. Its presence, not its
            // content, is what ResumeIfPendingAsync checks.
            File.WriteAllText(lockPath, DateTime.UtcNow.ToString("O"));

            progress?.Report(new Progress("Wypakowywanie...", 0.55, null));
            // Clearing the old extraction first stops files left from an earlier package from
            // being copied along with this one.
            if (Directory.Exists(ExtractDir)) Directory.Delete(ExtractDir, recursive: true);
            ZipFile.ExtractToDirectory(ZipPath, ExtractDir, overwriteFiles: true);
            Logger.Log("UpdateApplier.Apply", "extracted to " + ExtractDir);

            // Runs before anything is stopped, so if it throws, stopped is still false and the
            // running payload is left alone.
            PackageValidation.ValidateApplicationDirectory(ExtractDir);

            progress?.Report(new Progress("Zatrzymywanie usługi...", 0.62, null));
            // Set before the stop call so that a stop which throws part way still leads to a
            // restart attempt in the catch.
            stopped = true;
            await StopActiveAsync(type, ct).ConfigureAwait(false);

            progress?.Report(new Progress("Kopiowanie plików...", 0.70, null));
            var (copied, skipped, failures) = CopyOver(ExtractDir, AppState.ExeDir, ct);
            Logger.Log("UpdateApplier.Apply", $"copied={copied} skipped={skipped} failures={failures.Count}");

            progress?.Report(new Progress("Uruchamianie usługi...", 0.92, null));
            var startMsg = await StartActiveAsync(type, ct).ConfigureAwait(false);
            // Cleared once start has been attempted, so a later exception does not start the
            // payload a second time.
            stopped = false;

            progress?.Report(new Progress("Sprzątanie...", 0.97, null));
            // Failure is found by looking for the failure phrase that StartActiveAsync puts in its
            // messages. When it appears, or any file failed, the lock and work folder stay so the
            // next ResumeIfPendingAsync can retry.
            if (failures.Count == 0 && !startMsg.Contains("nie powiódł się", StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(ApplyingLockPath);
                CleanupWorkDir(WorkDir);
            }
            progress?.Report(new Progress("Gotowe.", 1.0, null));

            if (failures.Count > 0 || startMsg.Contains("nie powiódł się", StringComparison.OrdinalIgnoreCase))
            {
                return UpdateApplyResult.Failure(
                    $"Aktualizacja zakończona z błędami: {failures.Count} plików nie udało się nadpisać. {startMsg}",
                    copied, skipped);
            }

            return UpdateApplyResult.Success(
                $"Aktualizacja zainstalowana ({copied} plików). {startMsg}",
                copied, skipped);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None makes sure the restart itself cannot be cancelled by the
            // token that caused this exit.
            if (stopped) await StartActiveAsync(type, CancellationToken.None).ConfigureAwait(false);
            return UpdateApplyResult.Failure("Aktualizacja anulowana.", 0, 0);
        }
        catch (Exception ex)
        {
            Logger.Log("UpdateApplier.Apply", ex);
            // The lock file is kept on this path, so a later ResumeIfPendingAsync replays the
            // install.
            if (stopped) await StartActiveAsync(type, CancellationToken.None).ConfigureAwait(false);
            return UpdateApplyResult.Failure("Aktualizacja nie powiodła się: " + ex.Message, 0, 0);
        }
    }

    /// <summary>
    /// Dokańcza przerwaną aktualizację po restarcie Guarda.
    /// Zwraca null, gdy nie ma nic do doukończenia.
    /// </summary>
    public static async Task<UpdateApplyResult?> ResumeIfPendingAsync(InstallType type, CancellationToken ct = default)
    {
        // Returns null only when no lock exists; every other outcome is a result object.
        try
        {
            if (!File.Exists(ApplyingLockPath)) return null;

            Logger.Log("UpdateApplier.Resume", "wykryto applying.lock — kontynuuje aktualizacje po przerwie.");
            // A lock without a ZIP cannot be resumed, so the lock is removed to stop this from
            // repeating on every start.
            if (!File.Exists(ZipPath))
            {
                Logger.Log("UpdateApplier.Resume", "brak update.zip — anuluje resume, czyszcze lock.");
                SafeDelete(ApplyingLockPath);
                return UpdateApplyResult.Failure("Resume: brak paczki aktualizacji.", 0, 0);
            }
            // Progress is null because no caller is watching during a resume.
            return await ApplyPrefetchedAsync(type, null, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Log("UpdateApplier.Resume", ex);
            return UpdateApplyResult.Failure("Resume: " + ex.Message, 0, 0);
        }
    }

    // ---------- downloading ----------

    private static async Task DownloadAsync(string url, string dest, IProgress<Progress>? progress, CancellationToken ct)
    {
        // A new client per call; its own five-minute timeout sits alongside the per-try token from
        // PrefetchAsync.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in 64
        // KB chunks instead of buffered in memory.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        // A missing Content-Length gives -1, and then no download progress is reported.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        await using var sin = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var fout = File.Create(dest);

        var buffer = new byte[64 * 1024];
        long readTotal = 0;
        int read;
        while ((read = await sin.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await fout.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            readTotal += read;
            if (total > 0 && progress is not null)
            {
                // Download progress fills the 0.05 to 0.55 band before extraction reports 0.55;
                // for example half of a 10,000 KB file gives 0.05 + 0.50 * 0.5 = 0.30.
                var pct = 0.05 + 0.50 * (readTotal / (double)total);
                progress.Report(new Progress("Pobieranie aktualizacji...", pct, $"{readTotal / 1024} / {total / 1024} KB"));
            }
        }
    }

    // ---------- validation ----------

    /// <summary>
    /// Sprawdza, że ZIP da się otworzyć, ma co najmniej jeden wpis i pierwszy wpis da się otworzyć.
    /// Zwraca false przy jakimkolwiek błędzie struktury — wtedy plik nie nadaje się do wypakowania.
    /// </summary>
    private static bool ValidateZipIntegrity(string zipPath, out string error)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // An archive with no entries opens without error, so it has to be rejected by hand.
            if (archive.Entries.Count == 0)
            {
                error = "ZIP pusty";
                return false;
            }

            // Opening the first entry reads its local header but decompresses nothing, so damaged
            // data in later entries is not caught here.
            using (var s = archive.Entries[0].Open()) { /* tylko otwarcie, dekompresja na żądanie */ }

            error = "";
            return true;
        }
        catch (InvalidDataException ex)
        {
            error = "InvalidData: " + ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static async Task BackoffAsync(int attempt, CancellationToken ct)
    {
        // 5s, 15s, 45s (maks. 60s).
        var delay = TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(3, attempt - 1)));
        // Cancellation during the wait throws OperationCanceledException out of PrefetchAsync.
        await Task.Delay(delay, ct).ConfigureAwait(false);
    }

    // ---------- metadata ----------

    private static PrefetchMeta? LoadMeta()
    {
        try
        {
            if (!File.Exists(MetaPath)) return null;
            var json = File.ReadAllText(MetaPath);
            // Any read or JSON error yields null, which IsPrefetchedFor treats as not prefetched.
            return JsonSerializer.Deserialize<PrefetchMeta>(json);
        }
        catch { return null; }
    }

    private static void SaveMeta(PrefetchMeta meta)
    {
        // A failed write is only logged; the ZIP stays, but IsPrefetchedFor will report false, so
        // the next prefetch downloads again.
        try { File.WriteAllText(MetaPath, JsonSerializer.Serialize(meta)); }
        catch (Exception ex) { Logger.Log("UpdateApplier.SaveMeta", ex); }
    }

    /// <summary>
    /// Errors are logged and swallowed so cleanup never hides the outcome of the caller.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Logger.Log("UpdateApplier.SafeDelete", path + ": " + ex.Message); }
    }

    // ---------- lifecycle of payload ----------

    private static async Task StopActiveAsync(InstallType type, CancellationToken ct)
    {
        // The stop calls block, so they run on a pool thread; the token only prevents the work
        // from starting if it is already cancelled.
        await Task.Run(() =>
        {
            switch (type)
            {
                case InstallType.WindowsService:
                    // A failed service stop is rethrown, which aborts the install before copying;
                    // ApplyPrefetchedAsync then tries to start the service again.
                    try { ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(30)); }
                    catch (Exception ex) { Logger.Log("UpdateApplier.Stop", ex); throw; }
                    break;

                // A failed child stop is only logged and the copy goes ahead, leaning on the lock
                // retries in TryCopyWithRetry.
                case InstallType.GuardLaunched:
                    try
                    {
                        using var launcher = new AppLauncherService();
                        launcher.Stop();
                    }
                    catch (Exception ex) { Logger.Log("UpdateApplier.StopChild", ex); }
                    break;
            }
        }, ct).ConfigureAwait(false);

        // Small grace period for file handles.
        await Task.Delay(1000, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Never throws for start errors; it returns a message, and messages for failures contain the
    /// phrase ApplyPrefetchedAsync searches for.
    /// </summary>
    private static async Task<string> StartActiveAsync(InstallType type, CancellationToken ct)
    {
        return await Task.Run<string>(() =>
        {
            switch (type)
            {
                case InstallType.WindowsService:
                    try
                    {
                        ServiceHost.Start(AppState.ServiceName, TimeSpan.FromSeconds(30));
                        return "Usługa uruchomiona.";
                    }
                    catch (Exception ex)
                    {
                        return "Start usługi nie powiódł się: " + ex.Message;
                    }

                case InstallType.GuardLaunched:
                    try
                    {
                        using var launcher = new AppLauncherService();
                        launcher.EnsureRunning();
                        // If the process is not yet alive after EnsureRunning, the message carries
                        // no failure phrase, so the install still counts as successful.
                        return launcher.IsAlive() ? "Aplikacja uruchomiona." : "Aplikacja zostanie uruchomiona przez Guarda.";
                    }
                    catch (Exception ex)
                    {
                        return "Start aplikacji nie powiódł się: " + ex.Message;
                    }
            }
            // Reached for any install type other than the two handled above; this message also
            // counts as success.
            return "Brak aktywnej usługi do startu.";
        }, ct).ConfigureAwait(false);
    }

    // ---------- copy logic ----------

    private static (int copied, int skipped, List<string> failures) CopyOver(
        string sourceRoot, string destRoot, CancellationToken ct)
    {
        int copied = 0, skipped = 0;
        var failures = new List<string>();

        // Walks every file in every subfolder of the extraction, keeping the same relative layout
        // under destRoot.
        foreach (var src in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();

            var relative = Path.GetRelativePath(sourceRoot, src);
            // Preserved files are counted as skipped and never written, even when the destination
            // has no copy of them yet.
            if (ShouldPreserve(Path.GetFileName(src)))
            {
                skipped++;
                continue;
            }

            var dest = Path.Combine(destRoot, relative);
            var destDir = Path.GetDirectoryName(dest);
            // Creates missing subfolders for files the previous install did not have.
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            // With 30 tries one second apart, one locked file can hold the install for about 29
            // seconds before it is recorded as failed.
            if (TryCopyWithRetry(src, dest, attempts: 30, delayMs: 1000, ct))
                copied++;
            else
                failures.Add(relative);
        }
        // Failures carry relative paths; only their count is used by ApplyPrefetchedAsync.
        return (copied, skipped, failures);
    }

    /// <summary>
    /// Try to copy and retry while the file is locked (ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION).
    /// UnauthorizedAccessException ends the attempts at once.
    /// </summary>
    private static bool TryCopyWithRetry(string src, string dest, int attempts, int delayMs, CancellationToken ct)
    {
        for (int i = 0; i < attempts; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // IO errors other than the two lock codes are not caught here and leave CopyOver,
                // so ApplyPrefetchedAsync fails and restarts the payload.
                File.Copy(src, dest, overwrite: true);
                return true;
            }
            catch (IOException ex) when (IsLockError(ex))
            {
                // On the last try the method returns at once instead of sleeping again.
                if (i == attempts - 1)
                {
                    return false;
                }
                Logger.Log("UpdateApplier.Copy", $"locked: {dest} (próba {i + 1}/{attempts})");
                try { Thread.Sleep(delayMs); } catch { return false; }
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Log("UpdateApplier.Copy", "AUE: " + dest + " — " + ex.Message);
                return false;
            }
        }
        return false;
    }

    private static bool IsLockError(IOException ex)
    {
        // The low 16 bits of the HResult hold the Win32 error code that the check compares
        // against.
        var hresult = ex.HResult & 0xFFFF;
        return hresult == 32 /*ERROR_SHARING_VIOLATION*/ || hresult == 33 /*ERROR_LOCK_VIOLATION*/;
    }

    private static bool ShouldPreserve(string fileName)
    {
        // The exact set is checked first and is already case-insensitive.
        if (_preserveFileNames.Contains(fileName)) return true;
        foreach (var pattern in _preservePatterns)
        {
            if (LikePattern(fileName, pattern)) return true;
        }
        return false;
    }

    private static bool LikePattern(string name, string pattern)
    {
        // A pattern without a star must match the whole name, ignoring case.
        if (!pattern.Contains('*')) return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
        // crude but sufficient for *.db / appsettings*.json patterns
        var parts = pattern.Split('*');
        var idx = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            if (p.Length == 0) continue;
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
                // Middle parts are searched from just after the last match, so they must appear in
                // order.
                var found = name.IndexOf(p, idx, StringComparison.OrdinalIgnoreCase);
                if (found < 0) return false;
                idx = found + p.Length;
            }
        }
        return true;
    }

    private static void CleanupWorkDir(string workDir)
    {
        // Removes the ZIP and metadata too, so IsPrefetchedFor returns false afterwards and a
        // later update downloads again.
        try { if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true); }
        catch (Exception ex) { Logger.Log("UpdateApplier.Cleanup", ex); }
    }

    /// <summary>
    /// Percent01 is a fraction from 0 to 1, not a percentage; Detail carries the KB counter only
    /// while downloading.
    /// </summary>
    public sealed record Progress(string Stage, double Percent01, string? Detail);

    /// <summary>
    /// Serialized with System.Text.Json into update.meta.json; Version is compared by
    /// IsPrefetchedFor.
    /// </summary>
    public sealed record PrefetchMeta(string Version, DateTime DownloadedAtUtc);
}

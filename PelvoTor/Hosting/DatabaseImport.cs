/*
 * Supports installer-driven maintenance commands: importing an existing SQLite database into an
 * instance location, checking that the SQLite runtime loads, and detecting installed instances.
 * Import opens the source read-only and validates it, takes an online backup into a .pending file,
 * validates that copy and renames it to a timestamped backup, then copies the backup through a
 * staging file to the destination. DatabaseImport.Run wraps Import with optional stopping and
 * retiring of a legacy executable and writes a text report. Instance detection collects registry
 * and folder hints of differing priority, which Resolve reduces to one instance per service name.
 * Each Run returns 0 on success and 1 after catching an exception.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PelvoTor.Guard;

namespace PelvoTor.Hosting;

/// <summary>
/// Backup is the timestamped copy kept under the destination's backups folder; AlreadyInPlace means
/// source and destination resolved to the same path, so only that backup was made.
/// </summary>
public sealed record DatabaseImportResult(
    string Source,
    string Destination,
    string Backup,
    bool AlreadyInPlace);

public static class DatabaseImport
{
    public const string Command = "--import-database";

    /// <summary>
    /// The source is only read, never written; the destination, when different, must not exist yet
    /// together with its SQLite sidecar files. Once the rename to the destination succeeds nothing
    /// is rolled back, while the validated backup survives any later failure.
    /// </summary>
    public static DatabaseImportResult Import(
        string source,
        string destination,
        CancellationToken cancellationToken = default)
    {
        // Both paths are made absolute so that the equality test compares like with like; with
        // working directory C:\app, "data.sqlite" and "C:\app\data.sqlite" count as the same file.
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("Nie znaleziono wybranej bazy danych.", source);
        }

        // Windows paths compare case-insensitively; elsewhere the exact spelling must match.
        var alreadyInPlace = string.Equals(
            source,
            destination,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
        if (!alreadyInPlace)
        {
            // SQLite treats files with these suffixes as the database's WAL, shared-memory and
            // rollback journal, so leftovers would be paired with a freshly moved database; they
            // block the import just like the database file itself.
            if (File.Exists(destination) ||
                File.Exists(destination + "-wal") ||
                File.Exists(destination + "-shm") ||
                File.Exists(destination + "-journal"))
            {
                throw new IOException(
                    "Baza docelowa lub jej pliki robocze już istnieją. Nie zostały zastąpione. " +
                    "Wybierz nową instancję albo zrezygnuj z migracji.");
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Validation happens before any folder or file is created, so a damaged or foreign file
        // leaves nothing behind.
        using var sourceConnection = OpenReadOnly(source);
        Validate(sourceConnection);

        var destinationDirectory = Path.GetDirectoryName(destination)!;
        var backupDirectory = Path.Combine(destinationDirectory, "backups");
        Directory.CreateDirectory(backupDirectory);
        // One random token names both the backup (first 8 hex digits after the UTC second) and the
        // staging file, so two imports in the same second do not collide.
        var token = Guid.NewGuid().ToString("N");
        var backup = Path.Combine(
            backupDirectory,
            $"before-guard-{TimeProvider.System.GetUtcNow():yyyyMMdd-HHmmss}-{token[..8]}.sqlite");
        // The backup is written under a temporary name first, so a file with the final backup name
        // appears only after copying and validation both succeeded.
        var pending = backup + ".pending";
        // Staging sits in the destination folder so the later move is a rename on the same volume
        // and the destination appears complete.
        var staging = Path.Combine(destinationDirectory, ".import-" + token + ".sqlite");
        try
        {
            // Pooling is off so disposing the connection really closes the file, which the rename
            // of the pending file requires; DefaultTimeout is the command timeout in seconds.
            var targetBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = pending,
                Pooling = false,
                DefaultTimeout = 10
            };
            using (var backupTarget = new SqliteConnection(targetBuilder.ToString()))
            {
                backupTarget.Open();
                // The online backup reads through the source connection, so the copy reflects the
                // database as SQLite sees it, then the copy gets the same checks as the source.
                sourceConnection.BackupDatabase(backupTarget);
                Validate(backupTarget);
            }

            cancellationToken.ThrowIfCancellationRequested();
            File.Move(pending, backup);
            if (!alreadyInPlace)
            {
                // Copying from the validated backup rather than the source makes the destination
                // byte-identical to a checked file and avoids reading the source again.
                File.Copy(backup, staging);
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(staging, destination);
            }

            return new DatabaseImportResult(source, destination, backup, alreadyInPlace);
        }
        finally
        {
            // On success both temporary files were already moved and these checks find nothing; on
            // failure they remove the partial files but keep any finished backup.
            if (File.Exists(pending)) File.Delete(pending);
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    /// <summary>
    /// The caller owns the returned connection; if opening fails it is disposed here before the
    /// exception propagates.
    /// </summary>
    private static SqliteConnection OpenReadOnly(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 10
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// integrity_check yields a single "ok" row for a sound file, otherwise its first row describes
    /// a problem. The second query counts the two required tables; SQLite table names are unique
    /// regardless of case, so a count of 2 means both exist.
    /// </summary>
    private static void Validate(SqliteConnection connection)
    {
        using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA integrity_check;";
        if (!string.Equals(check.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Wybrana baza nie przeszła kontroli poprawności. Baza źródłowa pozostaje bez zmian.");
        }
        check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name COLLATE NOCASE IN ('AppSettings','OrderInfo');";
        if (Convert.ToInt32(check.ExecuteScalar()) != 2)
        {
            throw new InvalidDataException("Wybrany plik nie zawiera bazy PelvoTor. Wskaż bazę używaną przez poprzednią wersję programu.");
        }
    }

    /// <summary>
    /// The legacy program is stopped before the import so it is not writing while the backup is
    /// taken; if stopping or importing throws, the report holds the error and 1 is returned. A
    /// failed retirement after a successful import only adds a warning and still returns 0.
    /// </summary>
    public static int Run(
        string source,
        string destination,
        string report,
        bool retireLegacy = false,
        string? appDirectory = null)
    {
        try
        {
            // legacyExe stays null when retireLegacy is false or FindExe yields no path;
            // appDirectory defaults to the running process's base directory.
            var legacyExe = retireLegacy
                ? LegacyInstallation.FindExe(source, appDirectory ?? AppContext.BaseDirectory)
                : null;
            if (legacyExe is not null)
            {
                LegacyInstallation.Stop(legacyExe, TimeSpan.FromSeconds(15));
            }
            // No cancellation token is passed, so the import runs to completion or failure.
            var result = Import(source, destination);
            var message = result.AlreadyInPlace
                ? "Baza jest już w folderze tej instalacji. Zachowano dane i utworzono kopię bezpieczeństwa."
                : "Przeniesiono dane, ustawienia i konta użytkowników. Oryginalna baza pozostaje bez zmian.";
            message += Environment.NewLine + "Kopia bezpieczeństwa: " + result.Backup;
            if (legacyExe is not null)
            {
                try
                {
                    // The port is read from the newly imported destination database, not the
                    // source.
                    var retiredExe = LegacyInstallation.Retire(
                        legacyExe,
                        result.Destination,
                        LegacyInstallation.ReadAppPort(result.Destination),
                        TimeProvider.System.GetLocalNow());
                    message += Environment.NewLine +
                        "Poprzednią wersję zamknięto, a jej plik programu ma teraz nazwę " + Path.GetFileName(retiredExe) + ", " +
                        $"żeby nikt jej przypadkiem nie uruchomił. Jak to cofnąć: STARA-WERSJA-PELVOTOR.txt w {Path.GetDirectoryName(retiredExe)}.";
                }
                catch (Exception ex)
                {
                    message += Environment.NewLine +
                        "Uwaga: nie udało się zmienić nazwy pliku poprzedniej wersji (" + ex.Message +
                        "). Zmień ją ręcznie, żeby nikt nie uruchomił starej wersji: " + legacyExe;
                }
            }
            WriteReport(report, message);
            return 0;
        }
        catch (Exception ex)
        {
            WriteReport(report, "Nie udało się przenieść bazy: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// The report is UTF-8 without a byte-order mark; failure to write it is only logged to
    /// standard error, and the message is printed to standard output in every case.
    /// </summary>
    private static void WriteReport(string path, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, message + Environment.NewLine, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Nie można zapisać wyniku migracji: " + ex.Message);
        }
        Console.WriteLine(message);
    }
}

/// <summary>
/// Loads both SQLite assemblies by name and runs a query on an in-memory database, so a missing or
/// broken assembly or native engine surfaces as an exception and a JSON report with ok=false and
/// the full exception text.
/// </summary>
public static class InstallationValidation
{
    public const string Command = "--validate-installation";

    public static int Run(string report)
    {
        try
        {
            // Version may be null, which serializes as JSON null.
            var sqlite = System.Reflection.Assembly.Load("Microsoft.Data.Sqlite").GetName().Version?.ToString();
            var entityFramework = System.Reflection.Assembly.Load("Microsoft.EntityFrameworkCore.Sqlite").GetName().Version?.ToString();
            using var probe = new SqliteConnection("Data Source=:memory:;Pooling=False");
            probe.Open();
            using var command = probe.CreateCommand();
            command.CommandText = "SELECT 42;";
            if (Convert.ToInt32(command.ExecuteScalar()) != 42)
            {
                throw new InvalidOperationException("Nie udało się sprawdzić SQLite.");
            }
            // Only the success path creates the report's folder; the error path writes to it only
            // if it already exists and swallows any failure.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(report))!);
            File.WriteAllText(
                report,
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    ok = true,
                    microsoftDataSqlite = sqlite,
                    entityFramework = entityFramework,
                    sqliteProvider = true
                })
            );
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                File.WriteAllText(
                    report,
                    System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = ex.ToString() })
                );
            }
            catch
            {
            }
            Console.Error.WriteLine("Niekompletne pliki programu: " + ex.Message);
            return 1;
        }
    }
}

/// <summary>
/// Priority values used by the hint reader: 10 for a data folder, 20 for an uninstall entry, 30 for
/// a service entry; higher wins in Resolve.
/// </summary>
public sealed record InstallationHint(
    string Directory,
    string Name,
    int Priority);

public sealed record InstalledInstance(
    string Name,
    string Directory,
    int Port);

public static class InstalledInstances
{
    public const string Command = "--detect-installations";

    /// <summary>
    /// Hints are walked from highest priority down, so the first hint per service name wins and
    /// later ones are skipped; two hints of equal priority pointing to different folders throw. A
    /// folder without the executable is ignored. A name stored in instance.json overrides the
    /// hint's name. For a priority-30 hint its naming suffix must match the hint's name. The port
    /// defaults to 5020 unless guard.config.json holds an appPort in 1..65535. The result is sorted
    /// by name.
    /// </summary>
    public static IReadOnlyList<InstalledInstance> Resolve(
        IEnumerable<InstallationHint> hints,
        string commonData)
    {
        var best = new Dictionary<string, (InstalledInstance Instance, int Priority)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var hint in hints.OrderByDescending(x => x.Priority))
        {
            // Trailing separators are trimmed so "C:\X\" and "C:\X" compare equal in the duplicate
            // check.
            var directory = Path.GetFullPath(hint.Directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!File.Exists(Path.Combine(directory, "PelvoTor.exe"))) continue;
            var name = hint.Name;
            var identityFile = Path.Combine(directory, "instance.json");
            if (File.Exists(identityFile))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(identityFile));
                // A file without a "name" property makes GetProperty throw; a JSON null name
                // becomes the empty string.
                name = doc.RootElement.GetProperty("name").GetString()?.Trim() ?? "";
                if (hint.Priority == 30 &&
                    !string.Equals(
                        Guard.InstanceNaming.SuffixFor(name),
                        Guard.InstanceNaming.SuffixFor(hint.Name),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Nazwa istniejącej instalacji jest niezgodna z jej rejestracją: " + directory);
                }
            }
            var serviceName = Guard.InstanceNaming.ServiceNameFor(name);
            var guardConfig = Path.Combine(commonData, Guard.InstanceNaming.DataDirNameFor(name), "guard.config.json");
            var port = 5020;
            if (File.Exists(guardConfig))
            {
                using var guardDoc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(guardConfig));
                if (guardDoc.RootElement.TryGetProperty("appPort", out var appPort) &&
                    appPort.TryGetInt32(out var configuredPort) &&
                    configuredPort is >= 1 and <= 65535)
                {
                    port = configuredPort;
                }
            }
            var instance = new InstalledInstance(name, directory, port);
            // Example: a priority-30 hint for a service from folder D1 is stored, a later
            // priority-20 hint for the same service from D2 is silently skipped, but a second
            // priority-30 hint from D2 throws.
            if (best.TryGetValue(serviceName, out var existing))
            {
                if (existing.Priority == hint.Priority &&
                    !string.Equals(existing.Instance.Directory, directory, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Wykryto różne katalogi tej samej instancji. Sprawdź rejestrację programu: " + serviceName);
                }
                continue;
            }
            best.Add(serviceName, (instance, hint.Priority));
        }
        return best.Values.Select(x => x.Instance).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Example: "\"C:\Apps\App.exe\" --service" gives C:\Apps, and unquoted "C:\Apps\App.exe -x" is
    /// cut after the first ".exe", also giving C:\Apps. An unclosed quote, or no ".exe" in an
    /// unquoted command, returns null. Environment variables such as %ProgramFiles% are expanded
    /// first.
    /// </summary>
    public static string? ExecutableDirectory(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        command = Environment.ExpandEnvironmentVariables(command.Trim());
        string path;
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            if (end < 0) return null;
            path = command[1..end];
        }
        else
        {
            var end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (end < 0) return null;
            path = command[..(end + 4)];
        }
        return Path.GetDirectoryName(path);
    }

    /// <summary>
    /// A lazy sequence over both registry views and both hives, so the same installation can appear
    /// several times; Resolve removes the duplicates. Only uninstall keys ending in "_is1" whose
    /// base name equals the fixed prefix or starts with it plus a hyphen are considered.
    /// </summary>
    private static IEnumerable<InstallationHint> ReadWindows(string commonData)
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall is null) continue;
            foreach (var keyName in uninstall.GetSubKeyNames())
            {
                var baseName = keyName.EndsWith("_is1", StringComparison.OrdinalIgnoreCase) ? keyName[..^4] : null;
                if (baseName is null || !(baseName.Equals("WelviRo.PelvoTor", StringComparison.OrdinalIgnoreCase) ||
                                           baseName.StartsWith("WelviRo.PelvoTor-", StringComparison.OrdinalIgnoreCase))) continue;
                using var entry = uninstall.OpenSubKey(keyName);
                var directory = entry?.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(directory))
                    directory = ExecutableDirectory(entry?.GetValue("UninstallString") as string);
                if (!string.IsNullOrWhiteSpace(directory))
                    yield return new InstallationHint(
                        directory,
                        baseName.Length > "WelviRo.PelvoTor".Length ? baseName["WelviRo.PelvoTor".Length..][1..] : "",
                        20);
            }
        }
        using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
        {
            if (services is not null)
                foreach (var name in services.GetSubKeyNames())
                {
                    if (!(name.Equals("PelvoTor", StringComparison.OrdinalIgnoreCase) || name.StartsWith("PelvoTor-", StringComparison.OrdinalIgnoreCase))) continue;
                    using var service = services.OpenSubKey(name);
                    var directory = ExecutableDirectory(service?.GetValue("ImagePath") as string);
                    if (directory is not null)
                        yield return new InstallationHint(directory, name.Length > 8 ? name[9..] : "", 30);
                }
        }
        // Data folders matching the application folder prefix become priority-10 hints, with names
        // derived by InstanceNaming from the folder's leaf name.
        if (Directory.Exists(commonData))
            foreach (var directory in Directory.EnumerateDirectories(commonData, "PelvoTorApp*"))
            {
                var leaf = Path.GetFileName(directory);
                if (leaf.Equals("PelvoTorApp", StringComparison.OrdinalIgnoreCase) ||
                    leaf.StartsWith("PelvoTorApp-", StringComparison.OrdinalIgnoreCase))
                    yield return new InstallationHint(directory,
                        Guard.InstanceNaming.DeriveNameFromAppDirLeaf(leaf), 10);
            }
    }

    /// <summary>
    /// Off Windows the report simply lists zero instances. The report is an INI-style UTF-16 text
    /// with a [discovery] section holding count and one [instanceN] section per instance holding
    /// name, directory and port, with N counting from 0.
    /// </summary>
    public static int Run(string report)
    {
        try
        {
            var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var installations = OperatingSystem.IsWindows()
                ? Resolve(ReadWindows(commonData), commonData)
                : Array.Empty<InstalledInstance>();
            var lines = new System.Text.StringBuilder("[discovery]\r\ncount=" + installations.Count + "\r\n");
            for (var i = 0; i < installations.Count; i++)
                lines.AppendLine($"[instance{i}]").AppendLine("name=" + installations[i].Name)
                    .AppendLine("directory=" + installations[i].Directory)
                    .AppendLine("port=" + installations[i].Port);
            File.WriteAllText(report, lines.ToString(), System.Text.Encoding.Unicode);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Nie udało się rozpoznać istniejących instalacji: " + ex.Message);
            return 1;
        }
    }
}

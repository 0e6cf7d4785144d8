using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using PelvoTor.Guard.Models;

namespace PelvoTor.Guard.Services;

/// <summary>
/// Launcher trybu "Uruchamiaj PelvoTor razem z PelvoTor Guard".
///
/// Zachowanie:
///   • Przy każdym wywołaniu <see cref="EnsureRunning"/> sprawdza czy PelvoTor.exe żyje.
///     Jeśli nie — uruchamia go (z cichym backoffem 0/2/5/10/30s).
///   • Restart jest wykrywany ASAP — nawet jeśli user/apka zabija samego PelvoTor.
///   • Przy Stop()/StopForRestart() apka jest zakończona razem z całym drzewem procesów
///     (Process.Kill(entireProcessTree: true)).
///
/// Dodatkowo zapisuje PID do pliku <c>app.pid</c> w katalogu danych (best-effort). Po restarcie
/// samego Guarda używamy tego pliku do re-attach'u — kontynuujemy monitoring tego
/// samego procesu zamiast startować drugą kopię.
/// </summary>
public sealed class AppLauncherService : IDisposable
{
    // Cichy backoff przy padających procesach — żeby nie zalać procesem w pętli.
    private static readonly int[] BackoffSeconds = { 0, 2, 5, 10, 30 };
    // Nazwa procesu apki — nazwa pliku exe bez ".exe".
    private static readonly string ChildProcessName = Path.GetFileNameWithoutExtension("PelvoTor.exe");

    private readonly object _lock = new();
    private Process? _child;
    private int _restartCount;
    private DateTime _nextStartAllowedAt = DateTime.MinValue;

    /// <summary>Ścieżka do pliku PID (best-effort) pamięta ostatnio uruchomiony PID apki.</summary>
    private static string PidFilePath =>
        Path.Combine(AppState.CommonDataDir, "app.pid");

    /// <summary>
    /// Główna metoda — wywoływana cyklicznie. Robi TRZY rzeczy:
    /// 1. Jeśli PelvoTor żyje — NOP (nie sprawdzamy bardziej agresywnie).
    /// 2. Jeśli nie żyje ale w pliku PID jest PID który żyje (i to PelvoTor.exe) —
    ///    re-attach i nie startujemy drugiej kopii.
    /// 3. W przeciwnym wypadku start z backoffem (chyba że cooldown nie minął).
    /// </summary>
    public void EnsureRunning()
    {
        // All three steps run under one lock, so concurrent ticks, Stop and IsAlive never start or
        // reattach a second copy at the same time.
        lock (_lock)
        {
            if (IsAliveNoLock()) return;
            // Reattach is tried before the cooldown check because adopting a live process needs no
            // start and clears the backoff.
            if (TryReattachNoLock())
            {
                Logger.Log("AppLauncher", $"re-attach do istniejacego procesu apki (PID {_child!.Id}).");
                return;
            }
            // Cooldown applies only to starting; a live or reattachable process is detected even
            // while waiting.
            if (DateTime.Now < _nextStartAllowedAt) return;
            StartChildNoLock();
        }
    }

    public bool IsAlive()
    {
        lock (_lock)
        {
            if (IsAliveNoLock()) return true;
            // Jeśli nie mamy _child, sprawdź czy jakiś nowy proces się pojawił (np. User
            // klik Guard→Start z apki) — re-attach jest dozwolony po każdej stronie.
            if (_child == null && TryReattachNoLock()) return true;
            return false;
        }
    }

    /// <summary>Zatrzymanie apki razem z całym drzewem procesów (Stop z menu Guarda).</summary>
    public void Stop()
    {
        lock (_lock)
        {
            // Adopts a process from the PID file first, so Stop also kills an app started by a
            // previous Guard instance.
            if (!IsAliveNoLock() && _child == null) TryReattachNoLock();
            StopNoLock(deletePid: true);
        }
    }

    /// <summary>
    /// Restart — tylko uproszczone Stop. <see cref="EnsureRunning"/> na następnym ticku
    /// wykryje ze apki nie ma i wystartuje nowa (process-monitoring — brak potrzeby
    /// expected-restart deadline).
    /// </summary>
    public void StopForRestart()
    {
        lock (_lock)
        {
            StopNoLock(deletePid: true);
            _restartCount = 0;  // user-triggered restart — nie chcemy zbilowanego backoffu
            _nextStartAllowedAt = DateTime.MinValue;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Releases only the handle; the app keeps running.
            try { _child?.Dispose(); } catch { }
            _child = null;
            // NIE kasujemy PID-file — przy restart Guarda re-attach kontynuuje monitoring
            // jeśli apka dalej żyje. Jeśli nie żyje, stale PID znika przy TryReattachNoLock.
        }
    }

    // ---------- implementacja (lock obowiązkowy) ----------

    private bool IsAliveNoLock()
    {
        // HasExited can throw, for example on access denial; that case counts as not alive.
        try { return _child is { HasExited: false }; } catch { return false; }
    }

    private void StartChildNoLock()
    {
        string exe = AppState.ServiceExePath;
        if (!File.Exists(exe))
        {
            Logger.Log("AppLauncher", "nie znaleziono pliku apki: " + exe + " — pomijam start.");
            ScheduleBackoffNoLock();
            return;
        }
        // Sprawdź czy port aplikacji jest już zajęty (np. przez osierocony proces z poprzedniej
        // kopii, która jeszcze nie puściła go, albo zewnętrzny program). Jeśli tak — kolejne
        // uruchomienie od razu padnie z EADDRINUSE (logi PelvoTor: "address already in use");
        // zamiast odpalać proces z gwarantowana porazką pokazujemy przyczynę widoczna w logu.
        try
        {
            // Config is read from disk on every start attempt, so a changed port applies on the
            // next tick.
            int appPort = GuardConfig.Load(AppState.GuardConfigPath).AppPort;
            if (IsPortOccupied(appPort))
            {
                Logger.Log("AppLauncher",
                    $"UWAGA: port {appPort} jest juz zajety przez inny proces — aplikacja najpewniej sie nie " +
                    "uruchomi (moze dziala druga kopia albo inny program trzyma ten port). Zwolnij port albo " +
                    "zmien port aplikacji w oknie Guarda (pole \"Port aplikacji\").");
                ScheduleBackoffNoLock();
                return;
            }
        }
        catch { /* nie udalo sie sprawdzic portu — startujemy i liczymy na Process.Start */ }
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? AppState.ExeDir,
                UseShellExecute = false,  // CreateNoWindow z UseShellExecute=true nie ma sensu
                CreateNoWindow = true
            };
            var p = Process.Start(psi);
            // Process.Start may return null; that case is handled like a failed start.
            if (p is null)
            {
                Logger.Log("AppLauncher", "Process.Start zwrocil null — ponawiam z backoffem.");
                ScheduleBackoffNoLock();
                return;
            }
            _child = p;
            TryWritePidNoLock(p.Id);
            // The counter is not reset after a successful start, so each later restart waits
            // longer. With the table 0/2/5/10/30, tries 1–5 wait 0, 2, 5, 10 and 30 s, and every
            // later try waits 30 s.
            ScheduleBackoffNoLock();   // kolejna próba w razie natychmiastowego wyjścia
            Logger.Log("AppLauncher", $"uruchomiono apke (PID {p.Id}, proba restartu #{_restartCount}).");
        }
        catch (Exception ex) { Logger.Log("AppLauncher", ex); ScheduleBackoffNoLock(); }
    }

    /// <summary>Czy na kompie ktoś już nasłuchuje TCP na danym porcie (sprawdzenie przed startem apki).</summary>
    private static bool IsPortOccupied(int port)
    {
        try
        {
            // Any listener on this port number counts, whatever local address it is bound to.
            foreach (var l in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (l.Port == port) return true;
            return false;
        }
        catch { return false; }   // nie udalo sie odczytac tablicy listenerow — nie blokuj startu
    }

    private void ScheduleBackoffNoLock()
    {
        // Kolejna próba startu dopiero po opóźnieniu z tabeli backoffu, rosnącym
        // z każdą kolejną próbą (do ostatniej wartości tabeli).
        int idx = Math.Min(_restartCount, BackoffSeconds.Length - 1);
        int delay = BackoffSeconds[idx];
        // The delay is added to the current time, so a zero entry allows a start on the very next
        // tick.
        _nextStartAllowedAt = DateTime.Now.AddSeconds(delay);
        _restartCount++;
    }

    private void StopNoLock(bool deletePid)
    {
        try
        {
            var child = _child;
            if (child is { HasExited: false })
            {
                Logger.Log("AppLauncher", $"zatrzymuje apke (PID {child.Id}).");
                // Kill(entireProcessTree: true) zabija też wszystkie subprocessy apki —
                // gdyby PelvoTor.exe startował własne windows-helpery, one nie zostają
                // osierocone w task managerze.
                child.Kill(entireProcessTree: true);
                // Bounded wait of 8 s, so the lock is not held forever if the tree does not exit.
                child.WaitForExit(8000);
            }
        }
        catch (Exception ex) { Logger.Log("AppLauncher", "stop: " + ex.Message); }
        finally
        {
            // Runs even when Kill throws, so the handle is always dropped and the next tick sees
            // no child.
            try { _child?.Dispose(); } catch { }
            _child = null;
            if (deletePid) TryDeletePidNoLock();
        }
    }

    /// <summary>
    /// Próba odzyskania kontroli nad PID-em z poprzedniego uruchomienia Guarda.
    /// Po restarcie Guarda _child jest null, ale apka dalej działa — sprawdzamy
    /// plik PID i przejmujemy istniejący proces (bez ponownego Start).
    /// </summary>
    private bool TryReattachNoLock()
    {
        try
        {
            if (!File.Exists(PidFilePath)) return false;
            string txt = File.ReadAllText(PidFilePath).Trim();
            // Empty, non-numeric, zero or negative content is ignored, and the file is left as is.
            if (!int.TryParse(txt, out int pid) || pid <= 0) return false;
            Process p;
            // GetProcessById throws when no process has that PID; the stale file is removed then.
            try { p = Process.GetProcessById(pid); }
            catch { TryDeletePidNoLock(); return false; }  // PID nie żyje — śmiecimy plik
            // Bezpieczeństwo: sprawdź czy PID to naprawdę nasz PelvoTor.exe (nazwa i ścieżka),
            // inaczej oznaczyłby random proces i zaczęlibyśmy go monitorować.
            if (p.HasExited || !string.Equals(p.ProcessName, ChildProcessName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(p.MainModule?.FileName, AppState.ServiceExePath, StringComparison.OrdinalIgnoreCase))
            {
                // A dead process, or one whose name or path differs, is not adopted, and its PID
                // file is removed.
                p.Dispose();
                TryDeletePidNoLock();
                return false;
            }
            _child = p;
            // The adopted process is alive, so earlier failed starts no longer count towards the
            // backoff.
            _restartCount = 0;
            _nextStartAllowedAt = DateTime.MinValue;
            return true;
        }
        catch (Exception ex) { Logger.Log("AppLauncher", "re-attach: " + ex.Message); return false; }
    }

    private static void TryWritePidNoLock(int pid)
    {
        // The data directory may not exist yet on first start.
        try { AppState.EnsureDataDir(); File.WriteAllText(PidFilePath, pid.ToString()); }
        catch (Exception ex) { Logger.Log("AppLauncher", "zapis PID: " + ex.Message); }
    }

    private static void TryDeletePidNoLock()
    {
        try { if (File.Exists(PidFilePath)) File.Delete(PidFilePath); }
        catch { }
    }
}

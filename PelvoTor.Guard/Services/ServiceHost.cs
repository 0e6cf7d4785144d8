using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace PelvoTor.Guard.Services;

/// <summary>Narzędzia do odczytu i sterowania stanem usług Windows (po nazwie usługi):
/// sprawdzenie instalacji, status, start/stop/restart i ścieżka pliku wykonywalnego.
/// Ta klasa niczego nie instaluje.</summary>
public static class ServiceHost
{
    /// <summary>Resolve ImagePath dla zainstalowanej usługi. ServiceController nie wystawia
    /// ścieżki pliku wykonywalnego, więc czytamy ją z rejestru. Null jak nie zainstalowane.</summary>
    public static string? TryGetServiceExePath(string serviceName)
    {
        try
        {
            // Każda usługa zarejestrowana w SCM ma ImagePath w HKLM\...\Services\<Name>.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
            var raw = key?.GetValue("ImagePath") as string;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Expanded before any check, so %SystemRoot% style paths resolve to real ones.
            var cleaned = Environment.ExpandEnvironmentVariables(raw.Trim());
            if (cleaned.StartsWith('"'))
            {
                // ścieżka w cudzysłowie
                var endQuote = cleaned.IndexOf('"', 1);
                // endQuote > 1 rejects both an empty quoted path and a missing closing quote
                // (IndexOf gives -1).
                return endQuote > 1 ? cleaned[1..endQuote] : null;
            }
            // unquoted - path do pierwszej spacji, chyba że sama istnieje (rare, ale obsługa)
            if (File.Exists(cleaned)) return cleaned;
            var firstSpace = cleaned.IndexOf(' ');
            // Arguments are cut at the first space, e.g. C:\svc\app.exe -k run gives
            // C:\svc\app.exe.
            return firstSpace > 0 ? cleaned[..firstSpace] : cleaned;
        }
        catch { return null; }
    }

    /// <summary>Czy usługa jest zainstalowana w SCM. Bez podniesienia UAC — to read.</summary>
    public static bool IsInstalled(string serviceName)
    {
        try
        {
            return ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Logger.Log("ServiceHost.IsInstalled", ex);
            // Any SCM failure is logged and reported as not installed.
            return false;
        }
    }

    /// <summary>Aktualny status usługi. Null gdy usługa nie istnieje lub nie da się skomunikować
    /// ze SCM.</summary>
    public static ServiceControllerStatus? GetStatus(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            // Reading Status on a missing service throws, which is how null arises.
            return sc.Status;
        }
        catch { return null; }
    }

    /// <summary>Uruchomi usługę i czeka do <see cref="ServiceControllerStatus.Running"/> albo
    /// na timeout. Wyjątki SCM i timeoutu lecą do wołającego.</summary>
    public static void Start(string serviceName, TimeSpan timeout)
    {
        using var sc = new ServiceController(serviceName);
        if (sc.Status == ServiceControllerStatus.Running) return;
        // While StartPending, Start is not called again; it only waits for the start already in
        // progress.
        if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }

    /// <summary>Zatrzyma usługę i czeka do <see cref="ServiceControllerStatus.Stopped"/> albo
    /// na timeout.</summary>
    public static void Stop(string serviceName, TimeSpan timeout)
    {
        using var sc = new ServiceController(serviceName);
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        // A service that doesn't accept stop is only waited on; the timeout then throws to the
        // caller.
        if (sc.CanStop) sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
    }

    /// <summary>
    /// The timeout applies to each phase separately, so the total can reach twice it; a failed stop
    /// skips the start.
    /// </summary>
    public static void Restart(string serviceName, TimeSpan timeout)
    {
        Stop(serviceName, timeout);
        Start(serviceName, timeout);
    }

    /// <summary>Czytelny polski label do UI.</summary>
    public static string FriendlyStatus(ServiceControllerStatus? s) => s switch
    {
        null => "nie zainstalowana",
        ServiceControllerStatus.Stopped => "zatrzymana",
        ServiceControllerStatus.StartPending => "uruchamianie...",
        ServiceControllerStatus.StopPending => "zatrzymywanie...",
        ServiceControllerStatus.Running => "uruchomiona",
        ServiceControllerStatus.ContinuePending => "wznawianie...",
        ServiceControllerStatus.PausePending => "wstrzymywanie...",
        ServiceControllerStatus.Paused => "wstrzymana",
        _ => "nieznany",
    };
}

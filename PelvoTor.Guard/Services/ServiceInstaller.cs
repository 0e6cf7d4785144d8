/*
 * Installs and removes the Guard Windows service by running sc.exe, with one direct SCM call used
 * only to set a user account's password. Install checks admin rights and whether the service
 * already exists, grants the logon right for user accounts, runs sc create, sets the password, and
 * deletes the service again if that last step fails. Uninstall stops the service without letting a
 * failed stop block it, then runs sc delete. Results come back as ServiceInstallResult values, and
 * sc.exe failures carry the exit code and the tool's text.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using PelvoTor.Guard.Helpers;

namespace PelvoTor.Guard.Services;

/// <summary>Opcje instalacji usługi Guard — m.in. na jakim koncie ma działać usługa.</summary>
public sealed record ServiceInstallOptions(
    string ServiceName,
    string DisplayName,
    string ExePath,
    ServiceLogon Logon,       // LocalSystem = bez hasła, User = konto użytkownika
    string? UserAccount,      // gdy Logon=User → "DOMAIN\\user" lub ".\\user"
    string? Password,         // gdy Logon=User → hasło konta
    string? Description = null);

/// <summary>
/// Ok tells the caller whether the operation succeeded; Message is the Polish text for either case
/// and includes sc.exe output on failure.
/// </summary>
public sealed record ServiceInstallResult(bool Ok, string Message)
{
    public static ServiceInstallResult Success(string m) => new(true, m);
    public static ServiceInstallResult Failure(string m) => new(false, m);
}

/// <summary>Instalacja / deinstalacja usługi Windows dla Guarda. Wymaga admina.
/// Realizowane przez wbudowane narzędzie sc.exe.</summary>
public static class ServiceInstaller
{
    /// <summary>
    /// The order is fixed: preconditions come first so nothing is created when they fail, the logon
    /// right is granted before sc create, and the password is set only after the service exists
    /// because ChangeServiceConfigW needs an open service handle.
    /// </summary>
    public static ServiceInstallResult Install(ServiceInstallOptions opts)
    {
        if (!AdminElevation.IsRunningAsAdmin)
            return ServiceInstallResult.Failure("Instalacja usługi wymaga uprawnień administratora.");

        if (ServiceHost.IsInstalled(opts.ServiceName))
            return ServiceInstallResult.Failure($"Usługa '{opts.ServiceName}' już jest zainstalowana.");

        if (opts.Logon == ServiceLogon.User)
        {
            // A blank account is rejected here, but an empty password is not; it is later passed
            // on as an empty string.
            if (string.IsNullOrWhiteSpace(opts.UserAccount))
                return ServiceInstallResult.Failure("Brak nazwy konta użytkownika.");
            // Konto usługi wymaga prawa "Log on as a service" (SeServiceLogonRight) —
            // sam fakt bycia adminem go nie nadaje.
            try { Helpers.LsaSecurity.GrantServiceLogonRight(opts.UserAccount); }
            catch (Exception ex)
            {
                return ServiceInstallResult.Failure(
                    $"Nie udało się nadać uprawnienia 'Log on as a service' dla '{opts.UserAccount}': {ex.Message}");
            }
        }

        // Argumenty dla sc create — wartości w cudzysłowach; binPath sam zawiera cudzysłowy
        // wokół ścieżki, więc są escapowane.
        var binPath = $"\"{opts.ExePath}\"";
        // Example: ExePath C:\App\G.exe yields binPath= "\"C:\App\G.exe\"", so sc stores the path
        // inside literal quotes and a space in it cannot split it. The path itself does not go
        // through EscapeArg; only its quotes are escaped.
        var args = new StringBuilder();
        args.Append($"create \"{EscapeArg(opts.ServiceName)}\"");
        args.Append($" binPath= \"{binPath.Replace("\"", "\\\"")}\"");
        args.Append($" DisplayName= \"{EscapeArg(opts.DisplayName)}\"");
        // sc.exe requires a space after each "option=" token; auto starts the service at boot and
        // own gives it its own process.
        args.Append(" start= auto");
        args.Append(" type= own");
        if (opts.Logon == ServiceLogon.User)
        {
            // The same normalization is applied in the password step below, so both calls name the
            // same account.
            var account = NormalizeAccount(opts.UserAccount!);
            args.Append($" obj= \"{EscapeArg(account)}\"");
        }
        else
        {
            // LocalSystem takes no password, so the password step below is skipped.
            args.Append(" obj= \"LocalSystem\"");
        }
        // A non-zero exit also covers -1, which RunSc returns when sc.exe could not be started.
        var (exit, stderr) = RunSc(args.ToString());
        if (exit != 0)
            return ServiceInstallResult.Failure($"sc create błąd (kod {exit}):\n{stderr}");

        if (opts.Logon == ServiceLogon.User)
        {
            var err = SetServicePassword(opts.ServiceName, NormalizeAccount(opts.UserAccount!), opts.Password ?? "");
            if (err != 0)
            {
                // The service already exists at this point, so it is removed again; the result of
                // this delete is ignored.
                RunSc($"delete \"{opts.ServiceName}\"");
                return ServiceInstallResult.Failure($"Nie udało się ustawić hasła konta usługi: {new Win32Exception(err).Message}");
            }
        }

        // Quotes in the description are removed rather than escaped.
        if (!string.IsNullOrWhiteSpace(opts.Description))
            RunSc($"description \"{opts.ServiceName}\" \"{opts.Description.Replace("\"", "")}\"");

        // Failure actions: gdyby serwis padł — restart po 1 min, 3 razy, reset licznika po 24 h.
        RunSc($"failure \"{opts.ServiceName}\" reset= 86400 actions= restart/60000/restart/60000/restart/60000");
        // Success is reported even if the description or failure-action calls returned a non-zero
        // code. Those actions reset the failure count after 86400 s (24 h) and restart after 60000
        // ms (1 min) each time.
        return ServiceInstallResult.Success($"Usługa '{opts.ServiceName}' zainstalowana.");
    }

    public static ServiceInstallResult Uninstall(string serviceName)
    {
        if (!AdminElevation.IsRunningAsAdmin)
            return ServiceInstallResult.Failure("Deinstalacja wymaga uprawnień administratora.");
        if (!ServiceHost.IsInstalled(serviceName))
            return ServiceInstallResult.Failure($"Usługa '{serviceName}' nie jest zainstalowana.");

        // Stop waits up to 20 s, and a timeout or SCM error is ignored so that sc delete still
        // runs.
        try { ServiceHost.Stop(serviceName, TimeSpan.FromSeconds(20)); }
        catch { /* nie blokujemy deinstalacji tylko dlatego że stop zawiódł */ }

        var (exit, stderr) = RunSc($"delete \"{serviceName}\"");
        if (exit != 0)
            return ServiceInstallResult.Failure($"sc delete błąd (kod {exit}):\n{stderr}");
        return ServiceInstallResult.Success($"Usługa '{serviceName}' usunięta.");
    }

    private static string NormalizeAccount(string account)
    {
        // SCM chce "DOMAIN\\user" albo ".\user" (konto lokalne).
        if (account.Contains('\\')) return account;
        // Examples: "svc" becomes ".\svc", a local account; "DOM\svc" is returned unchanged.
        return $".\\{account}";
    }

    /// <summary>Escapuje wartość do wnętrza argumentu w cudzysłowach (reguły wiersza poleceń Windows).</summary>
    private static string EscapeArg(string value)
    {
        // Backslashes are counted and not written at once, because their meaning depends on the
        // next character.
        var sb = new StringBuilder();
        int backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { backslashes++; continue; }
            // Backslashes before a quote are doubled and one more escapes the quote: a\"b becomes
            // a\\\"b.
            if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', backslashes); sb.Append(c); }
            backslashes = 0;
        }
        // Trailing backslashes are doubled because the closing quote follows them: C:\dir\ becomes
        // C:\dir\\.
        sb.Append('\\', backslashes * 2);
        return sb.ToString();
    }

    /// <summary>Aktualne konto wywołujące Guard.exe — używane jako domyślne konto usługi.</summary>
    public static string CurrentUserNTAccount =>
        WindowsIdentity.GetCurrent().Name;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenServiceW(IntPtr scm, string serviceName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfigW(IntPtr service, uint serviceType, uint startType,
        uint errorControl, string? binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies,
        string? serviceStartName, string? password, string? displayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>Ustawia hasło konta usługi przez SCM (bez wiersza poleceń). Zwraca 0 lub kod błędu Win32.</summary>
    private static int SetServicePassword(string serviceName, string account, string password)
    {
        // SERVICE_NO_CHANGE keeps the service type, start type and error control as they are.
        const uint NoChange = 0xFFFFFFFF;
        // 0x0001 is SC_MANAGER_CONNECT, the least access needed to open a service.
        var scm = OpenSCManagerW(null, null, 0x0001);
        if (scm == IntPtr.Zero) return Marshal.GetLastWin32Error();
        try
        {
            // 0x0002 is SERVICE_CHANGE_CONFIG, which ChangeServiceConfigW requires.
            var svc = OpenServiceW(scm, serviceName, 0x0002);
            if (svc == IntPtr.Zero) return Marshal.GetLastWin32Error();
            try
            {
                // Only the logon account and password are set; the null arguments leave every
                // other setting unchanged.
                return ChangeServiceConfigW(svc, NoChange, NoChange, NoChange, null, null, IntPtr.Zero,
                    null, account, password, null) ? 0 : Marshal.GetLastWin32Error();
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    private static (int exit, string stderr) RunSc(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            // Standard output is read fully first, then standard error.
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            // If sc.exe has not exited within 15 s, reading ExitCode throws and the catch below
            // returns -1.
            p.WaitForExit(15_000);
            // Non-blank stdout and stderr are joined, so the failure message shows whatever sc.exe
            // printed on either stream.
            return (p.ExitCode, string.Join("\n", new[] { stdout, stderr }.Where(s => !string.IsNullOrWhiteSpace(s))));
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace PelvoTor.Guard.Helpers;

/// <summary>Uprawnienia administratora: sprawdzenie i ponowne uruchomienie Guarda przez UAC (Verb="runas").</summary>
public static class AdminElevation
{
    public static bool IsRunningAsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Uruchamia Guarda z argumentami jako administrator; null, gdy użytkownik odmówił w UAC.</summary>
    public static Process? StartElevated(string args)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppState.ExeDir,
            });
        }
        catch (Win32Exception ex)
        {
            Services.Logger.Log("AdminElevation", $"UAC odrzucone lub niedostępne: {ex.Message}");
            return null;
        }
    }

    /// <summary>Uruchamia Guarda ponownie jako administrator z tymi argumentami; bieżący proces kończy wywołujący.</summary>
    public static void RelaunchAsAdmin(string args) => StartElevated(args)?.Dispose();
}

using Microsoft.Win32;

namespace PelvoTor.Guard.Helpers;

/// <summary>Autostart Guarda (tray) po zalogowaniu: wartość <see cref="AppState.AutostartRegValueName"/> w HKCU\...\Run.</summary>
public static class AutostartHelper
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Register(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(AppState.AutostartRegValueName, $"\"{exePath}\" --tray");
    }

    public static void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(AppState.AutostartRegValueName, throwOnMissingValue: false);
    }

    public static bool IsRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(AppState.AutostartRegValueName) is string;
    }
}

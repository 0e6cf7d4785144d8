using PelvoTor.Guard.Models;
using System;
using System.IO;

namespace PelvoTor.Guard;

/// <summary>
/// Współdzielone stałe (ścieżki/nazwy) — jedno źródło prawdy dla Guard, serwisu i aplikacji desktop.
///
/// <b>Instancje nazwane:</b> ścieżki i nazwy zasobów (katalog danych, nazwa usługi
/// Windows, mutex, klucz autostartu straży — zob. <see cref="InstanceNaming"/>) zależą od instancji
/// (plik <c>instance.json</c> obok exe, pole <c>name</c>, albo nazwa folderu aplikacji — patrz
/// <see cref="InstanceName"/>). Instancja BEZ nazwy daje te same wartości co przed zmianą —
/// ścieżki pod <c>%ProgramData%\ABStats</c>, nazwy bez sufiksu.
/// </summary>
public static class AppState
{
    // --- ścieżki bazowe (niezależne od instancji — leży obok exe)
    public static string ExeDir { get; } = AppContext.BaseDirectory;

    // --- instancja nazwana (plik instance.json obok exe) ---
    public const string InstanceFileName = "instance.json";

    /// <summary>
    /// Lazy, so instance.json and the folder name are read once per process. Initialising
    /// CommonDataDir forces this read when the type is first used.
    /// </summary>
    private static readonly System.Lazy<string> _instanceName = new(LoadInstanceName);

    /// <summary>
    /// Katalog danych instancji. Kolejność:
    /// 1) zmienna środowiskowa <c>PELVOTOR_DATA_DIR</c> — override dla kopii roboczej developera;
    /// 2) <c>%ProgramData%\ABStats-&lt;norm&gt;</c> gdy instancja NAZWANA;
    /// 3) inaczej <c>%ProgramData%\ABStats</c> — dotychczasowe zachowanie.
    /// </summary>
    public static string CommonDataDir { get; } =
        Environment.GetEnvironmentVariable("PELVOTOR_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create), InstanceNaming.DataDirNameFor(InstanceName));

    /// <summary>
    /// Nazwa instancji portalu z <c>instance.json</c> (pole <c>"name"</c>) obok exe. Gdy plik nie
    /// istnieje lub nie podaje nazwy — nazwa wyprowadzona z folderu aplikacji
    /// (<c>PelvoTorApp-&lt;nazwa&gt;</c>); w pozostałych przypadkach "" = instancja BEZ nazwy.
    /// Wczytywane RAZ na start procesu — zmiana pliku wymaga restartu instancji.
    /// </summary>
    private static string LoadInstanceName()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, InstanceFileName);
            if (File.Exists(p))
            {
                var n = InstanceNaming.ParseInstanceName(File.ReadAllText(p));
                // A file whose name sanitizes to empty does not mean "unnamed". It falls through
                // to the folder-name rule below.
                if (n.Length > 0) return n;
            }
        }
        catch { /* odporne — nazwa z folderu aplikacji poniżej */ }

        // Klonowanie: kopia folderu PelvoTorApp przemianowana na PelvoTorApp-jablko
        // = instancja nazwana bez ręcznego pisania instance.json.
        try { return InstanceNaming.DeriveNameFromAppDirLeaf(new DirectoryInfo(AppContext.BaseDirectory.TrimEnd([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])).Name); }
        catch { return ""; }
    }

    /// <summary>Nazwa instancji; "" = bez nazwy. Patrz <see cref="LoadInstanceName"/>.</summary>
    public static string InstanceName => _instanceName.Value;

    /// <summary>Czy ta instancja działa pod nazwą (≠ pojedyncza instancja jednego portalu)?</summary>
    public static bool IsNamedInstance => InstanceName.Length > 0;

    /// <summary>Sufiks instancji do dokładania w nazwach zasobów: "" lub "-jablko".</summary>
    public static string InstanceSuffix => InstanceNaming.SuffixFor(InstanceName);

    /// <summary>Nazwa usługi Windows — bez nazwy: <c>"PelvoTor"</c>; z nazwą: <c>"PelvoTor-jablko"</c>.</summary>
    public static string ServiceName => InstanceNaming.ServiceNameFor(InstanceName);

    /// <summary>DisplayName usługi (services.msc) — bez nazwy: <c>"PelvoTor"</c>; z nazwą: <c>"PelvoTor (jablko)"</c>.</summary>
    public static string ServiceDisplayName => InstanceNaming.DisplayNameFor(InstanceName);

    /// <summary>Nazwa Mutexa straży — per interaktywny użytkownik, z sufiksem instancji, żeby kilka straży mogło działać obok siebie na tym samym PC.</summary>
    public static string GuardMutexName => $"Local\\PelvoTorGuard{InstanceSuffix}_{Environment.UserName}";

    /// <summary>Adres otwierania przeglądarki — port aplikacji z konfiguracji straży; przy braku lub niepoprawnym porcie adres domyślny.</summary>
    public static string BrowserUrl
    {
        get
        {
            // The config is read on every access. A port outside 1–65535 or any exception falls
            // back to DefaultBrowserUrl.
            try { var p = PelvoTor.Guard.Models.GuardConfig.Load(GuardConfigPath).AppPort; return p is >= 1 and <= 65535 ? $"http://localhost:{p}" : DefaultBrowserUrl; } catch { return DefaultBrowserUrl; }
        }
    }
    /// <summary>
    /// Uses the same port as GuardConfig.AppPort's default, so a missing config and a rejected port
    /// open the same address.
    /// </summary>
    public const string DefaultBrowserUrl = "http://localhost:5020";

    /// <summary>Nazwa wartości autostartu straży w HKCU — bez nazwy: <c>PelvoTorGuard</c>; z nazwą: <c>PelvoTorGuard-jablko</c>.</summary>
    public static string AutostartRegValueName => InstanceNaming.GuardAutostartValueNameFor(InstanceName);

    /// <summary>Dziennik straży w katalogu danych instancji.</summary>
    public static string LogFile => Path.Combine(CommonDataDir, "guard.log");
    /// <summary>
    /// Resolved from ExeDir, not the data directory, so each instance folder points at its own
    /// service executable.
    /// </summary>
    public static string ServiceExePath => Path.Combine(ExeDir, ServiceExeFileName);
    public const string ServiceExeFileName = "PelvoTor.exe";

    /// <summary>Plik konfiguracji straży w katalogu danych instancji.</summary>
    public static string GuardConfigPath => Path.Combine(CommonDataDir, "guard.config.json");

    /// <summary>Wynik operacji na usłudze w katalogu danych instancji.</summary>
    public static string SvcOpResultPath => Path.Combine(CommonDataDir, "svc-op.result.txt");

    /// <summary>Tworzy katalog danych instancji, jeśli nie istnieje; błędy są ignorowane.</summary>
    public static void EnsureDataDir()
    {
        // Failures are swallowed, so callers cannot assume the directory exists afterwards.
        try { if (!Directory.Exists(CommonDataDir)) Directory.CreateDirectory(CommonDataDir); }
        catch { }
    }

    /// <summary>Adres bazowy sprawdzania aktualizacji.</summary>
    public static string UpdateCheckBaseUrl { get; set; } = "https://panel.softwarevendor.example/api/version/";

    /// <summary>Nazwy aplikacji używane przy sprawdzaniu aktualizacji.</summary>
    public const string UpdateAppName = "PelvoTor";
    public const string GuardUpdateAppName = "PelvoTorGuard";

    /// <summary>Plik, z którego odczytywana jest wersja aplikacji.</summary>
    public const string VersionProbeDllFileName = "PelvoTor.dll";
}

using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using PelvoTor.Guard.Helpers;
using PelvoTor.Guard.Models;
using PelvoTor.Guard.Services;
using PelvoTor.Guard.Windows;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace PelvoTor.Guard;

/// <summary>
/// Punkt wejścia Guarda. Obsługiwane switche:
///   --tray                       Tryb tray (po starcie na koncie użytkownika)
///   --install                    Uruchamia dialog instalacji
///   --install-internal &lt;file&gt;    Najwyższy tryb wywoływany przez samego siebie po elevacji
///   --uninstall                  Pyta o potwierdzenie + elevacja + sc delete
///   --probe                      Programatyczna sonda
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Logger.Log("UnhandledException", e.ExceptionObject.ToString() ?? "Błąd krytyczny");
            Environment.Exit(1);
        };

        try
        {
            return Run(args);
        }
        catch (Exception ex)
        {
            Logger.Log("Startup", ex);
            MessageBox.Show(
                $"Nie udało się uruchomić PelvoTor Guard: {ex.Message}",
                "PelvoTor Guard",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return 1;
        }
    }

    private static int Run(string[] args)
    {
        // Sonda — sprawdzenie czy build Guarda jest spójny.
        if (args.Contains("--probe", StringComparer.OrdinalIgnoreCase))
        {
            return 0;
        }

        AppState.EnsureDataDir();

        // WPF software rendering — na wirtualnych maszynach (VMware/VirtualBox/Hyper-V) i w RDP akceleracja Direct3D
        // sprawia, że okna Guarda są praktycznie bezużyteczne (mikroskopijne elementy, nieczytelny tekst,
        // brak klikalności). Wymuszamy software rendering ZANIM jakiekolwiek okno WPF zostanie stworzone.
        // Efekt uboczny: niewielki wzrost CPU podczas animacji — ale UX ważniejszy od tego.
        ConfigureWpfRendering();

        // Naprawa katalogu bazy (--repair-db): uruchamiana elevated z poziomu AclHelper.EnsureDataDirRobust
        // gdy nieuprzywilejowany proces nie był w stanie naprawić ACL pliku .db.
        // Wykonuje się PRZED install/uninstall — zawsze pierwsza operacja.
        if (args.Contains("--repair-db", StringComparer.OrdinalIgnoreCase))
        {
            return RunRepairDb();
        }

        bool silent = args.Any(a => string.Equals(a, "--install", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--uninstall-silent", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--reconfigure", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--stop-for-update", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--install-internal", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--svc-op", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--apply-update", StringComparison.OrdinalIgnoreCase));

        // 1. Jesli proba podmiany pliku zakonczyla sie niepowodzeniem (nie udalo sie zabic starego procesu),
        // to nasz proces wstal na nowy plik ALE nadal uzywa starej konfiguracji w pamieci RAM.
        // Aby to naprawic, startupowy swap robi `Process.Start(selfPath)` i natychmiast zwraca
        // 0 — staramy się wystartować nowy proces zanim uchwyty zostaną zwolnione.
        if (!silent)
        {
            if (GuardSelfUpdateService.TryStartupSwap())
            {
                return 0;
            }
        }

        // 2. Resume niedokonczonego update'u App (applying.lock w C:\ProgramData...).
        // Gdy poprzedni Guard stracil proces w srodku update'u (crash, restart Windows), kolejny
        // start Guarda sam kontynuuje.
        if (!silent)
        {
            TryResumePendingAppUpdate();
        }

        try
        {
            if (args.Contains("--install", StringComparer.OrdinalIgnoreCase))
            {
                return RunInstallFlow();
            }

            int installInternalIdx = Array.FindIndex(args, a =>
                string.Equals(a, "--install-internal", StringComparison.OrdinalIgnoreCase));
            if (installInternalIdx >= 0 && installInternalIdx + 1 < args.Length)
            {
                return RunInstallInternal(args[installInternalIdx + 1]);
            }

            int svcOpIdx = Array.FindIndex(args, a =>
                string.Equals(a, "--svc-op", StringComparison.OrdinalIgnoreCase));
            if (svcOpIdx >= 0 && svcOpIdx + 1 < args.Length)
            {
                return RunServiceOp(args[svcOpIdx + 1]);
            }

            int applyUpdateIdx = Array.FindIndex(args, a =>
                string.Equals(a, "--apply-update", StringComparison.OrdinalIgnoreCase));
            if (applyUpdateIdx >= 0 && applyUpdateIdx + 2 < args.Length)
            {
                return RunApplyUpdateElevated(args[applyUpdateIdx + 1], args[applyUpdateIdx + 2]);
            }

            if (args.Contains("--stop-for-update", StringComparer.OrdinalIgnoreCase))
            {
                return RunStopForUpdate();
            }

            if (args.Contains("--reconfigure", StringComparer.OrdinalIgnoreCase))
            {
                return RunReconfigureFlow();
            }

            if (args.Contains("--uninstall-silent", StringComparer.OrdinalIgnoreCase))
            {
                return RunUninstallFlow(silent: true);
            }
            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
            {
                return RunUninstallFlow();
            }

            bool trayFlag = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);
            if (!EnsureSingleInstance(out var mutex, trayFlag))
            {
                return 0;
            }
            
            using (mutex)
            {
                Logger.TrimToMaxSize(GuardConfig.Load(AppState.GuardConfigPath).LogMaxSizeMb);
                var app = new App();
                app.InitializeComponent();
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var window = new MainWindow(trayFlag);
                return app.Run(window);
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Program.Main", ex);
            MessageBox.Show($"Krytyczny błąd: {ex.Message}", "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>
    /// WPF z software rendering — wymaga <c>RenderMode=SoftwareOnly</c> zanim którekolwiek okno WPF powstanie.
    /// Efekt uboczny: niewielki wzrost CPU podczas animacji, ale na VMware/VirtualBox/Hyper-V brak tego = Guard
    /// w ogóle nie da się używać (opcje skalujące do mikroskopijności, brak hovera).
    /// </summary>
    private static void ConfigureWpfRendering()
    {
        try
        {
            System.Windows.Media.RenderOptions.ProcessRenderMode
                = System.Windows.Interop.RenderMode.SoftwareOnly;

            // Diagnostyka — przydatne w logu jeśli ktoś zgłosi problem z wyglądem.
            try
            {
                int tier = System.Windows.Media.RenderCapability.Tier >> 16;
                Logger.Log("WpfRender", $"ProcessRenderMode=SoftwareOnly wymuszony (wykryty tier sprzetowy: {tier}).");
            }
            catch (Exception ex)
            {
                Logger.Log("WpfRender", $"SoftwareOnly wymuszony; odczyt tieru nieudany: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            Logger.Log("WpfRender", ex);
        }
    }

    /// <summary>
    /// Elevated single-purpose mode: <c>--apply-update url typ</c>.
    /// Uruchamiane jako UAC-elevated dziecko; wszystko dostaje w argach i pokazuje okno postępu aktualizacji.
    /// </summary>
    private static int RunApplyUpdateElevated(string url, string typeStr)
    {
        try
        {
            // Tryb: liczba (enum InstallType) LUB nazwa modelu (WindowsService/GuardLaunched/...).
            InstallType launchType;
            if (int.TryParse(typeStr, out int byValue) && Enum.IsDefined(typeof(InstallType), byValue))
            {
                launchType = (InstallType)byValue;
            }
            else if (!Enum.TryParse<InstallType>(typeStr, ignoreCase: true, out launchType))
            {
                launchType = InstallType.WindowsService; // bezpieczny domyślny (restart usługi)
            }
            var app = new App();
            app.InitializeComponent();
            app.ShutdownMode = ShutdownMode.OnLastWindowClose;
            var window = new UpdateProgressWindow();
            window.RunStandalone(url, launchType);
            app.Run(window);
            return window.ExitCode;
        }
        catch (Exception ex)
        {
            Logger.Log("Program.ApplyUpdate", ex);
            return 1;
        }
    }

    /// <summary>
    /// Rozpoznaje niedokonczony update App w <see cref="AppState.CommonDataDir"/> i odpala
    /// <see cref="UpdateApplier.ResumeIfPendingAsync"/>.
    /// Jeśli Guard nie działa jako admin, nie usuwamy locka —
    /// dajemy mu szansę przy kolejnym starcie.
    /// </summary>
    private static void TryResumePendingAppUpdate()
    {
        try
        {
            string lockPath = Path.Combine(AppState.CommonDataDir, "update", "applying.lock");
            if (!File.Exists(lockPath))
            {
                return;
            }

            Logger.Log("Program.Resume",
                $"wykryto applying.lock — analizuje czy mozna dokonczyc.");

            // Dziala tylko jako admin. Jeśli nie,
            // to poczekaj na kolejny start.
            if (!AdminElevation.IsRunningAsAdmin)
            {
                Logger.Log("Program.Resume", "brak admina — czekam do nastepnego startu (Guard z autostartu bez UAC).");
                return;
            }

            // Tryb: zainstalowana usługa albo runMode z Guard.config.
            var launchType = InstallType.None;
            if (ServiceHost.IsInstalled(AppState.ServiceName))
            {
                launchType = InstallType.WindowsService;
            }
            else
            {
                var cfg = GuardConfig.Load(AppState.GuardConfigPath);
                if (string.Equals(cfg.RunMode, "launcher", StringComparison.OrdinalIgnoreCase))
                {
                    launchType = InstallType.GuardLaunched;
                }
            }

            // Brak usługi i brak GuardLaunched — nie ma co podejmować resume (zaginął kontekst).
            // Usuwamy lock żeby tray Guarda nie startował bez sensu co boot.
            if (launchType == InstallType.None)
            {
                Logger.Log("Program.Resume", "brak zainstalowanej uslugi/launchera — anuluje resume, czyszcze lock.");
                try
                {
                    File.Delete(lockPath);
                }
                catch
                {
                    // ignore
                }
                return;
            }

            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var resumeTask = UpdateApplier.ResumeIfPendingAsync(launchType, cts.Token);
            var result = resumeTask.GetAwaiter().GetResult();
            Logger.Log("Program.Resume", $"result: ok={result?.Ok} msg={result?.Message ?? "(brak)"}");
        }
        catch (Exception ex)
        {
            Logger.Log("Program.Resume", ex);
        }
    }

    private static int RunInstallFlow()
    {
        if (!File.Exists(AppState.ServiceExePath))
        {
            // Bez pliku usługi nie zainstalujemy usługi — instalator może nigdy nie był uruchomiony,
            // albo app rozpakował się do zupełnie innego katalogu. Lepiej zatrzymać się tu, niż zainstalować
            // uszkodzoną usługę i pozostawić ludzi z niezrozumiałym błędem.
            System.Windows.MessageBox.Show(
                "Nie znaleziono pliku usługi:\n" + AppState.ServiceExePath + "\n\n"
                + "Guard powinien znajdować się w tym samym katalogu co PelvoTor.exe.",
                "PelvoTor Guard — instalacja",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return 2;
        }

        // Najpierw pytanie o tryb instalacji (no elevation). Okno hasła pojawi się TYLKO jeśli user wybierze
        // wariant "na koncie użytkownika" — wymaga hasła do service install.
        // Używamy minimalnego App z lifecycle dokładnie dla jednego dialogu — bez tego Window.ShowDialog
        // rzuca "Cannot show modal window without an Application object".
        var app = new App();
        app.InitializeComponent();
        app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        var dlg = new ServiceCredentialsWindow();
        bool? result = null;
        app.Startup += (_, _) =>
        {
            result = dlg.ShowDialog();
            app.Shutdown();
        };
        app.Run();
        if (result != true)
        {
            return 0;
        }

        // Przekaż wybór przez plik tymczasowy do podprocessu elevated (Verb="runas" nie pozwala na stdio).
        if (!AdminElevation.IsRunningAsAdmin)
        {
            string requestFile = WriteInstallRequest(dlg);
            var psi = AdminElevation.StartElevated($"--install-internal \"{requestFile}\"");
            if (psi == null)
            {
                System.Windows.MessageBox.Show("Nie udało się uzyskać uprawnień administratora.",
                    "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                try { File.Delete(requestFile); } catch { }
                return 0;
            }
            psi.WaitForExit();
            int exit = psi.ExitCode;
            // Usługa wystartowała (lub została zainstalowana) — uruchom tray przez proces nie-elevated,
            // żeby byl w sesji uzytkownika i SystemEvents. Guard nie polega na zewnetrznym scheduled tasku.
            if (exit == 0)
            {
                StartTraySelf();
            }
            return exit;
        }

        int result2 = DoInstall(dlg.SelectedMode, dlg.Account, dlg.Password);
        if (result2 == 0)
        {
            StartTraySelf();
        }
        return result2;
    }

    private static void StartTraySelf()
    {
        try
        {
            var exe = Environment.ProcessPath ?? AppContext.BaseDirectory;
            Process.Start(new ProcessStartInfo(exe, "--tray") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log("StartTraySelf", ex);
        }
    }

    private static int RunInstallInternal(string requestFile)
    {
        try
        {
            var (mode, account, password) = ReadInstallRequest(requestFile);
            try { File.Delete(requestFile); } catch { }
            return DoInstall(mode, account, password);
        }
        catch (Exception ex)
        {
            Logger.Log("RunInstallInternal", ex);
            System.Windows.MessageBox.Show(
                $"Błąd instalacji: {ex.Message}",
                "PelvoTor Guard",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>
    /// Faktyczna instalacja. Wywoływana albo bezpośrednio (gdy proces ma już admin) albo z podprocessu elevated.
    /// </summary>
    private static int DoInstall(InstallMode mode, string? account, string? password)
    {
        // Robust ACL setup — destrukcyjna wersja (re-write AccessRules) na parent + auto-fix wszystkich
        // plików w drzewie.
        AclHelper.EnsureDataDirRobust(AppState.CommonDataDir);

        string serviceExe = AppState.ServiceExePath;
        string guardExe = Environment.ProcessPath ?? AppContext.BaseDirectory;

        int result = mode switch
        {
            InstallMode.UserService        => DoInstallUserService(serviceExe, guardExe, account, password),
            InstallMode.LocalSystemService => DoInstallLocalSystemService(serviceExe, guardExe),
            InstallMode.GuardLauncher      => DoInstallGuardLauncher(serviceExe, guardExe),
            _ => 1
        };
        return result;
    }

    /// <summary>
    /// Instalacja trybu launcher: Guard zostaje aktywny i pilnuje aplikacji, startuje z autostartu
    /// jako proces usera (bez hasła, bez UAC). Usługa nie jest instalowana. Wybór zapisywany jest w Guard.config.
    /// </summary>
    private static int DoInstallGuardLauncher(string? serviceExe, string guardExe)
    {
        try
        {
            var cfg = GuardConfig.Load(AppState.GuardConfigPath);
            cfg.RunMode = "launcher";
            cfg.Save(AppState.GuardConfigPath);
            AutostartHelper.Register(guardExe);
            Logger.Log("DoInstallGuardLauncher", $"runMode=launcher zapisany, autostart Guarda zarejestrowany ({guardExe}).");
            System.Windows.MessageBox.Show(
                "Tryb pracy: aplikację uruchamia i pilnuje Guard." + Environment.NewLine +
                "Działa na Twoim koncie, bez hasła i bez okna konsoli." + Environment.NewLine + Environment.NewLine +
                "Guard uruchomi się teraz jako ikonka w obszarze powiadomień (przy zegarku) i automatycznie wystartuje aplikację. Przy kolejnych logowaniach zrobi to sam.",
                "PelvoTor Guard — instalacja",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return 0;
        }
        catch (Exception ex)
        {
            Logger.Log("DoInstallGuardLauncher", ex);
            System.Windows.MessageBox.Show(
                $"Nie udało się skonfigurować trybu „Uruchamia Guard”:\n{ex.Message}",
                "PelvoTor Guard — instalacja",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return 2;
        }
    }

    /// <summary>
    /// Wariant "na koncie użytkownika" — usługa uruchamiana z podanymi credentials.
    /// </summary>
    private static int DoInstallUserService(string? serviceExe, string guardExe, string? account, string? password)
    {
        var opts = new ServiceInstallOptions(
            ServiceName: AppState.ServiceName,
            DisplayName: AppState.ServiceDisplayName,
            ExePath: serviceExe,
            Logon: ServiceLogon.User,
            UserAccount: account,
            Password: password,
            Description: $"{AppState.ServiceDisplayName} — usługa statystyk magazynu (na koncie użytkownika).");
        return ApplyServiceInstall(opts, guardExe);
    }

    /// <summary>
    /// Wariant "LocalSystem" — usługa działa jako NT AUTHORITY\SYSTEM.
    /// Brak hasła.
    /// </summary>
    private static int DoInstallLocalSystemService(string? serviceExe, string guardExe)
    {
        var opts = new ServiceInstallOptions(
            ServiceName: AppState.ServiceName,
            DisplayName: AppState.ServiceDisplayName,
            ExePath: serviceExe,
            Logon: ServiceLogon.LocalSystem,
            UserAccount: null,
            Password: null,
            Description: $"{AppState.ServiceDisplayName} — usługa statystyk magazynu (LocalSystem).");
        return ApplyServiceInstall(opts, guardExe);
    }

    /// <summary>
    /// Wspólny shared path — sc create + sc start + tray.
    /// </summary>
    private static int ApplyServiceInstall(ServiceInstallOptions opts, string guardExe)
    {
        var installResult = ServiceInstaller.Install(opts);
        if (!installResult.Ok)
        {
            System.Windows.MessageBox.Show(installResult.Message, "PelvoTor Guard — instalacja",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return 2;
        }

        AutostartHelper.Register(guardExe);

        ServiceInstallResult startResult;
        try
        {
            ServiceHost.Start(opts.ServiceName, TimeSpan.FromSeconds(20));
            startResult = ServiceInstallResult.Success("Usługa uruchomiona.");
        }
        catch (Exception ex)
        {
            startResult = ServiceInstallResult.Failure($"Start usługi nie powiódł się: {ex.Message}");
        }

        System.Windows.MessageBox.Show(
            installResult.Message + Environment.NewLine + startResult.Message + Environment.NewLine +
            Environment.NewLine + "Guard uruchomi się teraz jako ikonka w obszarze powiadomień (przy zegarku).",
            "PelvoTor Guard — instalacja",
            MessageBoxButton.OK,
            startResult.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

        return startResult.Ok ? 0 : 3;
    }

    private static int RunServiceOp(string op)
    {
        // Stale wyniki tylko z biezacej akcji (zgodnie z post-op refrescem w oknie akcji uslugi).
        try { File.Delete(AppState.SvcOpResultPath); } catch { /* best-effort */ }
        try
        {
            switch (op.ToLowerInvariant())
            {
                case "start":   ServiceHost.Start(AppState.ServiceName, TimeSpan.FromSeconds(30)); Logger.Log("SvcOp", "start: OK"); return 0;
                case "stop":    ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(30)); Logger.Log("SvcOp", "stop: OK"); return 0;
                case "restart": ServiceHost.Restart(AppState.ServiceName, TimeSpan.FromSeconds(60)); Logger.Log("SvcOp", "restart: OK"); return 0;
                default: Logger.Log("SvcOp", $"nieznana operacja: {op}"); return 2;
            }
        }
        catch (Exception ex)
        {
            Logger.Log("SvcOp", ex);
            try { File.WriteAllText(AppState.SvcOpResultPath, BuildFriendlySvcOpError(ex)); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// Zamienia surowe wyjatki Win32 na zrozumiale komunikaty. Klasyczny rzad: Win32Exception 2
    /// ("Nie mozna odnalezc okreslonego pliku") — usluga wskazuje w rejestrze na app exe, ktorego
    /// nie ma na dysku (przeniesiona/usunieta aplikacja). Almost zawsze oznacza to, ze serwis był zainstalowany
    /// z innego miejsca niz biezaca lokalizacja.
    /// </summary>
    private static string BuildFriendlySvcOpError(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is Win32Exception w32 && w32.NativeErrorCode == 2) // ERROR_FILE_NOT_FOUND
            {
                string? image = ReadServiceImagePath();
                return $"Usługa wskazuje na plik programu, którego nie ma na dysku:\n{image ?? "(nieznana)"}\n\n" +
                       "Najpewniej aplikacja została przeniesiona lub usunięta.\n" +
                       "Odinstaluj usługę i zainstaluj ją ponownie (instalator → Wersja w tle).";
            }
        }
        return ex.Message;
    }

    private static string? ReadServiceImagePath()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + AppState.ServiceName);
            return key?.GetValue("ImagePath") as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Uruchamiana elevated przez UAC (z poziomu AclHelper.EnsureDataDirRobust). Naprawia ACL na
    /// CommonAppData jako elevated process.
    /// </summary>
    private static int RunRepairDb()
    {
        Logger.Log("repair-db", "start (elevated).");
        bool ok = AclHelper.EnsureDataDirRobust(AppState.CommonDataDir);
        Logger.Log("repair-db", $"zakonczone, CommonDataDir ok={ok}.");
        return ok ? 0 : 1;
    }

    private static int RunUninstallFlow(bool silent = false)
    {
        bool serviceInstalled = ServiceHost.IsInstalled(AppState.ServiceName);
        bool launcherMode = string.Equals(GuardConfig.Load(AppState.GuardConfigPath).RunMode, "launcher",
            StringComparison.OrdinalIgnoreCase);

        // Najpierw ubicie tray-procesu instancji, której dotyczy deinstalacja — inaczej jej proces zostaje
        // w pamięci i nadal uruchamia/reanimuje aplikację, mimo usunięcia trybu w
        // config. Kilka uruchomionych instancji = kilka procesów, każdy z własnego katalogu, kill tylko swojego.
        KillSiblingGuardTray();

        // Tryb launcher nie ma usługi — sc delete/stop byłoby czystym hałasem. Sprzątamy config + autostart i kończymy.
        if (!serviceInstalled && launcherMode)
        {
            UninstallGuardLauncher();
            if (!silent)
            {
                System.Windows.MessageBox.Show(
                    $"Tryb „Uruchamia Guard” dla {AppState.ServiceDisplayName} został wyłączony.\n\n" +
                    $"Aplikacja została zatrzymana, a Guard nie będzie jej już uruchamiał. Baza statystyk i ustawienia pozostają bez zmian.",
                    "PelvoTor Guard — deinstalacja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            return 0;
        }

        if (!serviceInstalled)
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show($"Wersja w tle {AppState.ServiceDisplayName} nie jest zainstalowana.",
                    "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return 0;
        }

        // Do remove serwisu potrzebujemy admina — sc delete wymaga elevation.
        if (!AdminElevation.IsRunningAsAdmin)
        {
            AdminElevation.RelaunchAsAdmin(silent ? "--uninstall-silent" : "--uninstall");
            return 0;
        }

        string summary = "";
        bool anySuccess = false;
        if (serviceInstalled)
        {
            var r = ServiceInstaller.Uninstall(AppState.ServiceName);
            summary += r.Message + Environment.NewLine;
            anySuccess |= r.Ok;
        }
        // Tryb launcher mógł też mieć serwis wyłączony — czyścimy runMode oraz autostart niezależnie.
        if (launcherMode)
        {
            ClearLauncherRunMode();
        }
        AutostartHelper.Unregister();

        if (!silent)
        {
            System.Windows.MessageBox.Show(
                summary.Trim(),
                "PelvoTor Guard — deinstalacja",
                MessageBoxButton.OK,
                anySuccess ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        return anySuccess ? 0 : 2;
    }

    private static int RunReconfigureFlow()
    {
        // Zmiana trybu pracy = usunięcie obecnego trybu + powrót do
        // ekranu wyboru trybu. Komunikacja z podprocesem uninstalla ograniczona
        // do exit codes.
        bool serviceInstalled = ServiceHost.IsInstalled(AppState.ServiceName);
        bool launcherMode = string.Equals(GuardConfig.Load(AppState.GuardConfigPath).RunMode, "launcher",
            StringComparison.OrdinalIgnoreCase);
        // Ubij tray drugiej instancji z tego katalogu — inaczej zdążyłby zreanimować aplikację.
        KillSiblingGuardTray();
        if (serviceInstalled)
        {
            // Cichy uninstall przez podproces elevated (flow --uninstall-silent woła sc delete + czyści tryb).
            var p = AdminElevation.StartElevated("--uninstall-silent");
            if (p == null)
            {
                return 0; // user cancelled UAC
            }
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                System.Windows.MessageBox.Show("Nie udało się wyłączyć obecnego trybu pracy. Tryb pozostaje bez zmian.",
                    "PelvoTor Guard — zmiana trybu pracy",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return p.ExitCode;
            }
        }
        else if (launcherMode)
        {
            UninstallGuardLauncher();
        }
        // Brak zainstalowanej usługi — nie ma co usuwać, po prostu pokaż ekran wyboru.

        // Po usunięciu — normalny flow instalacji (dialog wyboru trybu).
        return RunInstallFlow();
    }

    // Przed update'em App zatrzymuje tray, dziecko i usługę, żeby nic nie trzymało locka na starym EXE.
    private static int RunStopForUpdate()
    {
        try
        {
            KillSiblingGuardTray();

            try
            {
                using var launcher = new AppLauncherService();
                launcher.Stop();
            }
            catch (Exception ex)
            {
                Logger.Log("RunStopForUpdate.child", ex);
                return 1;
            }

            if (ServiceHost.IsInstalled(AppState.ServiceName))
            {
                try
                {
                    ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(25));
                }
                catch (Exception ex)
                {
                    Logger.Log("RunStopForUpdate.service", ex);
                    return 1;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("RunStopForUpdate", ex);
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Tryb launcher nie ma usługi — cleanup zatrzymuje dziecko, czyści runMode i zdejmuje autostart.
    /// </summary>
    private static void UninstallGuardLauncher()
    {
        try
        {
            using var launcher = new AppLauncherService();
            launcher.Stop();
        }
        catch (Exception ex)
        {
            Logger.Log("UninstallGuardLauncher.Stop", ex);
        }
        ClearLauncherRunMode();
        AutostartHelper.Unregister();
        Logger.Log("UninstallGuardLauncher", "runMode wyczyszczony, autostart zdjety, dziecko zatrzymane.");
    }

    /// <summary>
    /// Wyzeruj runMode w Guard.config — Guard wie, że tryb launcher jest wyłączony.
    /// </summary>
    private static void ClearLauncherRunMode()
    {
        try
        {
            var cfg = GuardConfig.Load(AppState.GuardConfigPath);
            if (!string.IsNullOrEmpty(cfg.RunMode))
            {
                cfg.RunMode = "";
                cfg.Save(AppState.GuardConfigPath);
            }
        }
        catch (Exception ex)
        {
            Logger.Log("ClearLauncherRunMode", ex);
        }
    }

    /// <summary>
    /// Zabija wszystkie procesy tray-Guarda uruchomione z naszego BaseDirectory (poza bieżącym).
    /// Tray Guard mógł odpalić dziecko — to dziecko trzyma lock na exe / dll / config.
    ///
    /// Dokładne dopasowanie po ścieżce <c>BaseDirectory</c>: bezpiecznie, gdyby na maszynie
    /// koegzystowały dwie niezależne instalacje Guard z różnych katalogów.
    /// </summary>
    private static void KillSiblingGuardTray()
    {
        string myBase;
        try
        {
            myBase = AppContext.BaseDirectory.TrimEnd('\\', '/') + "\\";
        }
        catch
        {
            return;
        }

        int mySelfPid = Environment.ProcessId;

        Process[] all;
        try
        {
            all = Process.GetProcessesByName("PelvoTor.Guard");
        }
        catch
        {
            return;
        }

        foreach (var p in all)
        {
            try
            {
                if (p.Id == mySelfPid)
                {
                    continue;
                }

                string? procPath = null;
                try
                {
                    procPath = p.MainModule?.FileName;
                }
                catch
                {
                    // ignored — proces z innej sesji / wymaga admina. Skip.
                }

                if (procPath == null || !procPath.StartsWith(myBase, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Logger.Log("Uninstall.Kill", $"ubijam tray Guarda (PID {p.Id}) z {myBase}");
                p.Kill(entireProcessTree: true);
                p.WaitForExit(milliseconds: 8000);
            }
            catch (Exception ex)
            {
                Logger.Log("Uninstall.Kill", ex.Message);
            }
            finally
            {
                try { p.Dispose(); } catch { }
            }
        }
    }

    private static bool EnsureSingleInstance(out Mutex? mutex, bool silent = false)
    {
        // Named instance ma inny mutex — każda kopia Guarda zapisuje swój własny log, własny config, nie konfliktuje z drugą.
        string name = AppState.GuardMutexName;
        mutex = new Mutex(initiallyOwned: false, name, out bool createdNew);
        bool acquired;
        try { acquired = mutex.WaitOne(millisecondsTimeout: 0, exitContext: false); }
        catch (AbandonedMutexException) { acquired = true; /* poprzednia instancja zginęła bez Release — przejechaliśmy */ }

        if (!acquired)
        {
            if (!silent)
            {
                string msg = AppState.IsNamedInstance
                    ? $"PelvoTor Guard ({AppState.InstanceName}) już działa."
                    : "PelvoTor Guard już działa.";
                MessageBox.Show(msg, "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            mutex.Dispose();
            mutex = null;
            return false;
        }
        return true;
    }

    private static string WriteInstallRequest(ServiceCredentialsWindow dlg)
    {
        string path = Path.Combine(Path.GetTempPath(), $"abf_install_{Guid.NewGuid():N}.req");

        // Chronimy plik request przed dostepem postronnych procesow (nie nasz użytkownik, nie Admins):
        // plik zawiera hasło, do czasu consume (RunInstallInternal kasuje po odczytaniu).
        // ACL nadawany jest już przy tworzeniu pliku, zanim trafi do niego jakakolwiek treść.
        var sec = new FileSecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var myUser = WindowsIdentity.GetCurrent().User!;
        sec.AddAccessRule(new FileSystemAccessRule(myUser, FileSystemRights.FullControl, AccessControlType.Allow));
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        sec.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, AccessControlType.Allow));

        var fi = new FileInfo(path);
        using (var fs = fi.Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, sec))
        using (var writer = new StreamWriter(fs))
        {
            writer.WriteLine(dlg.SelectedMode.ToString());
            writer.WriteLine(dlg.Account ?? "");
            writer.WriteLine(dlg.Password ?? "");
        }
        return path;
    }

    private static (InstallMode mode, string? account, string? password) ReadInstallRequest(string path)
    {
        var lines = File.ReadAllLines(path);
        return (
            Enum.Parse<InstallMode>(lines[0]),
            string.IsNullOrEmpty(lines[1]) ? null : lines[1],
            string.IsNullOrEmpty(lines[2]) ? null : lines[2]
        );
    }
}

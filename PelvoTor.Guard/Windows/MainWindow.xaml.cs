/*
 * Runs the main Guard window, which drives a GuardWorker supervising the PelvoTor app either as a
 * Windows service or as a child process that Guard launches, and mirrors its state in the window
 * and in a tray icon. Worker events are marshalled onto the UI dispatcher before they touch
 * controls: status changes redraw the panels, and update or health events raise tray balloons
 * whose click action is remembered in _activeBalloonAction. Start, Stop and Restart run on the
 * thread pool through RunOpAsync. Work that needs administrator rights relaunches the same
 * executable with a command-line verb (--svc-op, --apply-update, --repair-db) and the runas verb.
 * Closing the window only hides it. DoExit is the path that calls Application.Current.Shutdown: it
 * sets _reallyClose, removes the tray icon and stops the worker first.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using PelvoTor.Guard.Helpers;
using PelvoTor.Guard.Models;
using PelvoTor.Guard.Services;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using MenuItem = System.Windows.Forms.ToolStripMenuItem;
using MessageBox = System.Windows.MessageBox;
using Win32Exception = System.ComponentModel.Win32Exception;

namespace PelvoTor.Guard.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created together with the window and subscribed in the constructor, but started only in
        /// MainWindow_Loaded, after the database pre-flight check has finished.
        /// </summary>
        private readonly GuardWorker _worker = new();
        /// <summary>
        /// Null until InitTrayIcon runs on Loaded, and null again after DoExit disposes it, so
        /// every balloon call and handler checks it first.
        /// </summary>
        private NotifyIcon? _trayIcon;
        /// <summary>
        /// Set only by DoExit, which lets MainWindow_Closing allow the close instead of cancelling
        /// it and hiding to tray.
        /// </summary>
        private bool _reallyClose;
        /// <summary>
        /// When true, the window hides itself at the end of Loaded, so only the tray icon stays
        /// visible.
        /// </summary>
        private readonly bool _startInTray;
        /// <summary>
        /// Holds the last automatic check result that reported an update, so a later balloon click
        /// can offer it; OfferUpdateAsync clears it after an install attempt.
        /// </summary>
        private UpdateCheckResult? _pendingAutoCheckResult;

        /// <summary>
        /// Default construction shows the window normally after it loads.
        /// </summary>
        public MainWindow() : this(startInTray: false) { }

        public MainWindow(bool startInTray)
        {
            // Controls must exist before the title, version text and event wiring below can touch
            // them.
            InitializeComponent();
            _startInTray = startInTray;
            Title = GuardLabel;
            tbAppTitle.Text = AppState.ServiceDisplayName;
            // Falls back to "0.0.0" when the assembly carries no version, so the label is never
            // just "v".
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            tbGuardVersion.Text = "v" + ver;
            // Tray icon creation, the database check and the worker start are deferred to Loaded
            // so that they run after the window has been built.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            // Each of these handlers calls Dispatcher.Invoke before touching the UI, so the worker
            // may raise the events from any thread.
            _worker.StatusChanged += OnWorkerStatusChanged;
            _worker.UpdateCheckCompleted += OnAutoUpdateCheck;
            _worker.GuardUpdateDownloaded += OnGuardUpdateDownloaded;
            _worker.HealthDown += OnHealthDown;
            _worker.HealthRecovered += OnHealthRecovered;
        }

        /// <summary>
        /// Order matters: the tray icon is created first so the pre-flight repair can show
        /// balloons, the repair is awaited before the worker starts supervising, and the settings
        /// panel is filled afterwards.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitTrayIcon();
            // Exceptions are caught and logged inside the pre-flight, so a failed check still lets
            // the worker start.
            await PreflightDbWritableAsync();
            _worker.Start();
            LoadGuardSettingsUi();
            // Hiding happens after setup so the user is left with a working tray icon and menu.
            if (_startInTray) Hide();
        }

        /// <summary>
        /// Reads the config file from disk each time, so the fields show what is saved rather than
        /// earlier edits.
        /// </summary>
        private void LoadGuardSettingsUi()
        {
            var config = GuardConfig.Load(AppState.GuardConfigPath);
            tbAppPort.Text = config.AppPort.ToString();
            tbLogMaxMb.Text = config.LogMaxSizeMb.ToString();
            // Out-of-range stored values fall back to 02:00. For example, hour 25 becomes 2 and
            // minute 75 becomes 0, so the field shows "02:00".
            int hour = config.ServiceUpdateCheckHour is >= 0 and <= 23 ? config.ServiceUpdateCheckHour : 2;
            int minute = config.ServiceUpdateCheckMinute is >= 0 and <= 59 ? config.ServiceUpdateCheckMinute : 0;
            tbUpdateHour.Text = $"{hour:D2}:{minute:D2}";
            // The checkbox reflects the actual autostart registration, not a config flag.
            chkAutostart.IsChecked = AutostartHelper.IsRegistered();
            // Also fills the version line, so it is current when the panel first appears.
            UpdateStatusText();
        }

        /// <summary>
        /// Also runs on every worker status redraw, so the installed service version stays current.
        /// </summary>
        private void UpdateStatusText()
        {
            // Any failure while reading versions is swallowed and the previous text stays, so a
            // redraw never breaks on it.
            try
            {
                var guardVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
                // Reads the version of the installed service; the shown text pairs it with the
                // Guard assembly version.
                var appVersion = UpdateClient.ReadCurrentServiceVersion();
                tbUpdateStatus.Text = $"Aplikacja (usługa): {appVersion}     •     Guard: {guardVersion}";
            }
            catch { }
        }

        /// <summary>
        /// Validates the HH:MM text before loading the config, so invalid input never reaches the
        /// file.
        /// </summary>
        private void BtnSaveUpdateHour_Click(object sender, RoutedEventArgs e)
        {
            var raw = (tbUpdateHour.Text ?? "").Trim();
            // Exactly two parts are required. "3:5" passes and is saved as 03:05, while "03:00:00"
            // and "24:00" are rejected.
            var parts = raw.Split(':');
            if (parts.Length != 2
                || !int.TryParse(parts[0], out var h)
                || !int.TryParse(parts[1], out var m)
                || h < 0 || h > 23 || m < 0 || m > 59)
            {
                MessageBox.Show(this, "Podaj godzinę w formacie HH:MM (np. 03:00).",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The config is loaded, changed and saved, so other settings in the same file are
                // kept.
                var config = GuardConfig.Load(AppState.GuardConfigPath);
                config.ServiceUpdateCheckHour = h;
                config.ServiceUpdateCheckMinute = m;
                config.Save(AppState.GuardConfigPath);
                // Writes back the zero-padded form, so "3:5" is shown as "03:05".
                tbUpdateHour.Text = $"{h:D2}:{m:D2}";
                Logger.Log("UI", $"godzina nocnej aktualizacji ustawiona: {h:D2}:{m:D2}");
                MessageBox.Show(this,
                    $"Zapisano godzinę aktualizacji: {h:D2}:{m:D2}.",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowError("Zapis godziny aktualizacji nie powiódł się", ex); }
        }

        /// <summary>
        /// The button stays disabled across both checks, and finally re-enables it even when one of
        /// them throws.
        /// </summary>
        private async void BtnForceUpdate_Click(object sender, RoutedEventArgs e)
        {
            btnForceUpdate.IsEnabled = false;
            try
            {
                // The app update check runs first and shows its own dialogs; the Guard self-update
                // follows whatever the user chose there.
                await CheckAndOfferUpdate();
                await ForceGuardSelfUpdateAsync();
                // Refreshes the version line in case either update changed it.
                UpdateStatusText();
            }
            finally
            {
                btnForceUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Errors from loading the config, checking or downloading all end in one error dialog.
        /// </summary>
        private async Task ForceGuardSelfUpdateAsync()
        {
            try
            {
                var config = GuardConfig.Load(AppState.GuardConfigPath);
                var selfUpdater = new GuardSelfUpdateService();
                tbUpdateStatus.Text = "Sprawdzam nową wersję Guarda…";
                // The Progress is created on the UI thread, so each report callback runs there and
                // may set the text block directly.
                var progress = new Progress<(long, long)>(p =>
                {
                    // Integer math on bytes: 52,428,800 of 104,857,600 shows "50 / 100 MB (50%)".
                    // When the second value is not positive, only the first value is shown, which
                    // also avoids dividing by zero.
                    tbUpdateStatus.Text = p.Item2 > 0
                        ? $"Pobieram nową wersję Guarda… {p.Item1 / 1024 / 1024} / {p.Item2 / 1024 / 1024} MB ({100 * p.Item1 / p.Item2}%)"
                        : $"Pobieram nową wersję Guarda… {p.Item1 / 1024 / 1024} MB";
                });
                // An empty or null result means no newer Guard build was downloaded; otherwise it
                // carries the pending version text.
                var pending = await selfUpdater.CheckAndDownloadAsync(config.UseBeta, progress);
                if (string.IsNullOrEmpty(pending))
                {
                    UpdateStatusText();
                    MessageBox.Show(this,
                        $"Guard jest aktualny (wersja {Assembly.GetExecutingAssembly().GetName().Version}).",
                        GuardLabel, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Stored before the offer because OfferGuardRestart reads this field and
                    // returns silently when it is empty.
                    _pendingGuardVersion = pending;
                    OfferGuardRestart();
                }
            }
            catch (Exception ex) { ShowError("Aktualizacja Guarda nie powiodła się", ex); }
        }

        private void ChkAutostart_Click(object sender, RoutedEventArgs e)
        {
            // WPF has already toggled IsChecked when Click fires, so the new value is the
            // requested state.
            var want = chkAutostart.IsChecked == true;

            // Wyłączenie autostartu Guarda w trybie GuardLaunched = na kolejnym
            // zalogowaniu nikt aplikacji nie uruchomi. Ostrzegamy przed wyłączeniem.
            if (!want && _worker.Type == InstallType.GuardLaunched)
            {
                // This confirmation is shown only when the user is turning autostart off in
                // GuardLaunched mode.
                var ok = MessageBox.Show(this,
                    "W tym trybie to Guard uruchamia aplikację po zalogowaniu do Windows.\n\n" +
                    "Po wyłączeniu autostartu Guarda aplikacja NIE uruchomi się automatycznie " +
                    "po następnym zalogowaniu — statystyki przestaną się zbierać, dopóki nie " +
                    "uruchomisz Guarda ręcznie.\n\nNa pewno wyłączyć autostart?",
                    GuardLabel, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (ok != MessageBoxResult.Yes)
                {
                    // Declining restores the tick without touching the registration.
                    chkAutostart.IsChecked = true;
                    return;
                }
            }

            // Environment.ProcessPath is preferred, with the main module file name as the
            // fallback.
            if (want)
                AutostartHelper.Register(Environment.ProcessPath
                    ?? Process.GetCurrentProcess().MainModule!.FileName!);
            else
                AutostartHelper.Unregister();

            // The registration is read back rather than trusting the call, so the checkbox always
            // shows the real state.
            var actual = AutostartHelper.IsRegistered();
            chkAutostart.IsChecked = actual;
            Logger.Log("UI", $"autostart Guarda: zadano={want}, stan={actual}");
            // A mismatch between requested and actual state is reported, and the log line above
            // records both values.
            if (actual != want)
                MessageBox.Show(this,
                    "Nie udało się zmienić ustawienia autostartu (możliwe ograniczenia systemowe). " +
                    "Szczegóły w logach (przycisk „Pokaż logi”).",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Both fields are validated before the config is loaded: port 1–65535 and log size 1–10000
        /// MB.
        /// </summary>
        private async void BtnSaveGuardSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(tbAppPort.Text.Trim(), out var port) || port < 1 || port > 65535)
            {
                MessageBox.Show(this, "Port musi być liczbą z zakresu 1–65535.", "PelvoTor Guard",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(tbLogMaxMb.Text.Trim(), out var logMb) || logMb < 1 || logMb > 10000)
            {
                MessageBox.Show(this, "Maksymalny rozmiar dziennika musi być z zakresu 1–10000 MB.", "PelvoTor Guard",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var cfg = GuardConfig.Load(AppState.GuardConfigPath);
                // Compared before it is overwritten, because only a real port change warrants the
                // restart offer.
                var portChanged = cfg.AppPort != port;
                cfg.AppPort = port;
                cfg.LogMaxSizeMb = logMb;
                cfg.Save(AppState.GuardConfigPath);
                Logger.Log("UI", $"ustawienia zapisane: port={port} dziennik=max {logMb} MB");
                // The restart offer appears only when the app is installed and running; otherwise
                // the new port applies at the next start.
                if (portChanged && _worker.IsAnyInstalled && _worker.IsRunning)
                {
                    var r = MessageBox.Show(this,
                        $"Nowy port ({port}) zacznie obowiązywać po ponownym uruchomieniu.\n\nUruchomić ponownie teraz? (przerwa ok. 10–20 sekund)",
                        "PelvoTor Guard", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (r == MessageBoxResult.Yes)
                    {
                        // After a restart the method returns without the "Zapisano" box, because
                        // DoRestart reports its own failures.
                        await DoRestart();
                        return;
                    }
                }
                // Shown for every save that does not end in a restart, including a port change the
                // user chose to apply later.
                MessageBox.Show(this, "Zapisano.", "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowError("Zapis ustawień nie powiódł się", ex); }
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // X = minimize to tray.
            // To really quit, Guard tray menu "Zamknij Guarda" → DoExit().
            if (_reallyClose) return;
            // Cancelling the close keeps the worker and tray icon alive while the window is
            // hidden.
            e.Cancel = true;
            Hide();
        }

        // ---------- UI updates ----------

        private void OnWorkerStatusChanged()
        {
            // Invoke is synchronous, so the raising thread waits until the redraw has finished.
            Dispatcher.Invoke(UpdateUiFromWorker);
        }

        /// <summary>
        /// Recomputes the whole panel from the worker's current state, so repeated calls are
        /// harmless.
        /// </summary>
        private void UpdateUiFromWorker()
        {
            switch (_worker.Type)
            {
                case InstallType.None:
                    tbServiceStatus.Text = $"{AppState.ServiceDisplayName} — nie zainstalowane";
                    tbInstallType.Text = "";
                    statusDot.Fill = (Brush)FindResource("BrushStatusGray");
                    pnlInstalled.Visibility = Visibility.Collapsed;
                    pnlNotInstalled.Visibility = Visibility.Visible;
                    // The mode-change button is hidden when nothing is installed.
                    btnChangeMode.Visibility = Visibility.Collapsed;
                    // Pierwszy raz ujrzał okno Guarda i nie ma jeszcze PelvoTor — od razu
                    // oferuj instalację (raz na proces). Po odmowie opcja nadal jest na
                    // dużym przycisku "Zainstaluj PelvoTor".
                    if (!_autoPromptedInstall && IsVisible)
                    {
                        // Set before the relaunch so the install prompt runs at most once per
                        // process; a hidden, tray-only start never triggers it because IsVisible
                        // is false.
                        _autoPromptedInstall = true;
                        // BeginInvoke lets the current redraw finish before RelaunchSelf starts
                        // the installer and exits this instance.
                        Dispatcher.BeginInvoke(() => RelaunchSelf("--install"));
                    }
                    break;

                case InstallType.WindowsService:
                    tbServiceStatus.Text = $"{AppState.ServiceDisplayName} — {ServiceHost.FriendlyStatus(_worker.ServiceStatus)}";
                    tbInstallType.Text = "Tryb: usługa systemowa (działa całą dobę)";
                    statusDot.Fill = StatusToBrush(_worker.ServiceStatus);
                    pnlInstalled.Visibility = Visibility.Visible;
                    pnlNotInstalled.Visibility = Visibility.Collapsed;
                    btnChangeMode.Visibility = Visibility.Visible;
                    // Start is enabled only when the service is Stopped, and the other three only
                    // when it is Running, so pending or unknown states disable all four.
                    btnStart.IsEnabled = _worker.ServiceStatus == ServiceControllerStatus.Stopped;
                    btnStop.IsEnabled = _worker.ServiceStatus == ServiceControllerStatus.Running;
                    btnRestart.IsEnabled = _worker.ServiceStatus == ServiceControllerStatus.Running;
                    btnBrowser.IsEnabled = _worker.ServiceStatus == ServiceControllerStatus.Running;
                    break;

                case InstallType.GuardLaunched:
                    // In this mode the state is just whether the child process is alive, so there
                    // are only two outcomes.
                    tbServiceStatus.Text = $"{AppState.ServiceDisplayName} — " + (_worker.ChildAlive ? "uruchomiona" : "zatrzymana");
                    tbInstallType.Text = "Tryb: aplikację uruchamia i pilnuje Guard";
                    statusDot.Fill = _worker.ChildAlive
                        ? (Brush)FindResource("BrushStatusGreen")
                        : (Brush)FindResource("BrushStatusRed");
                    pnlInstalled.Visibility = Visibility.Visible;
                    pnlNotInstalled.Visibility = Visibility.Collapsed;
                    btnChangeMode.Visibility = Visibility.Visible;
                    // Start and the other three buttons are mutually exclusive on ChildAlive.
                    btnStart.IsEnabled = !_worker.ChildAlive;
                    btnStop.IsEnabled = _worker.ChildAlive;
                    btnRestart.IsEnabled = _worker.ChildAlive;
                    btnBrowser.IsEnabled = _worker.ChildAlive;
                    break;
            }

            // Stamped on every redraw, so it shows when the worker last reported.
            tbLastCheck.Text = $"Ostatnia kontrola: {DateTime.Now:HH:mm:ss}";
            // The tray tooltip is refreshed together with the window.
            if (_trayIcon != null) _trayIcon.Text = TrayTooltip();
            UpdateStatusText();
        }

        /// <summary>
        /// A null status and any status not listed, such as Paused, map to gray.
        /// </summary>
        private Brush StatusToBrush(ServiceControllerStatus? status) => status switch
        {
            ServiceControllerStatus.Running => (Brush)FindResource("BrushStatusGreen"),
            ServiceControllerStatus.Stopped => (Brush)FindResource("BrushStatusRed"),
            ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending
                => (Brush)FindResource("BrushStatusAmber"),
            _ => (Brush)FindResource("BrushStatusGray"),
        };

        /// <summary>
        /// Tytuł okna/tooltipa — z identyfikatorem instancji, żeby przy wielu
        /// wariantach obok siebie nie było kilku identycznych okien PelvoTor Guard.
        /// </summary>
        private static string GuardLabel => AppState.IsNamedInstance
            ? $"PelvoTor Guard ({AppState.InstanceName})"
            : "PelvoTor Guard";

        /// <summary>NotifyIcon.Text ma limit długości — stąd jawne obcięcie do 63 znaków.</summary>
        private static string ClampTrayText(string text)
            => text.Length > 63 ? text.Substring(0, 63) : text;

        // ---------- Tray ----------

        private string TrayTooltip() => ClampTrayText(_worker.Type switch
        {
            InstallType.None => GuardLabel + " — nie zainstalowano",
            InstallType.WindowsService => $"{GuardLabel} — {ServiceHost.FriendlyStatus(_worker.ServiceStatus)}",
            InstallType.GuardLaunched => $"{GuardLabel} — " + (_worker.ChildAlive ? "aplikacja uruchomiona" : "aplikacja zatrzymana"),
            _ => GuardLabel,
        });

        /// <summary>
        /// Called once from Loaded; the icon is shown at once with the clamped Guard label as its
        /// tooltip.
        /// </summary>
        private void InitTrayIcon()
        {
            _trayIcon = new NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Visible = true,
                Text = ClampTrayText(GuardLabel),
            };
            // Double-clicking the icon is the usual way back from a hidden window.
            _trayIcon.DoubleClick += (_, _) => ShowMain();
            // Klik w powiadomienie — osobne akcje zależnie od tego, co je wyemitowało
            // (automatyczne sprawdzanie aktualizacji vs zamiana wersji Guarda).
            _trayIcon.BalloonTipClicked += async (_, _) =>
            {
                // The window is shown first so the dialogs that follow have a visible owner.
                ShowMain();
                // Runs the action set by the most recently shown balloon; health balloons set
                // None, so clicking them only opens the window.
                switch (_activeBalloonAction)
                {
                    case BalloonAction.OfferWebUpdate:
                        // The stored result is checked again because a manual update may have
                        // cleared it since the balloon appeared.
                        var pending = _pendingAutoCheckResult;
                        if (pending != null && pending.UpdateAvailable)
                            await OfferUpdateAsync(pending);
                        break;
                    case BalloonAction.GuardSwap:
                        // Uses _pendingGuardVersion, which OnGuardUpdateDownloaded stored along
                        // with this action.
                        OfferGuardRestart();
                        break;
                }
            };

            // The menu repeats the main window's controls, so the app can be managed while the
            // window is hidden.
            var menu = new ContextMenuStrip();
            menu.Items.Add(new MenuItem("Otwórz okno", null, (_, _) => ShowMain()));
            menu.Items.Add(new MenuItem("Otwórz w przeglądarce", null, (_, _) => OpenBrowser()));
            menu.Items.Add(new ToolStripSeparator());
            // The same DoStart, DoStop and DoRestart paths as the window buttons, so confirmations
            // and access-denied handling behave the same.
            menu.Items.Add(new MenuItem("Start usługi", null, async (_, _) => await DoStart()));
            menu.Items.Add(new MenuItem("Stop usługi", null, async (_, _) => await DoStop()));
            menu.Items.Add(new MenuItem("Restart usługi", null, async (_, _) => await DoRestart()));
            menu.Items.Add(new ToolStripSeparator());
            // Only this item leads to a real exit; it goes through ExitRequestedByUser so a
            // running app can be stopped as well.
            menu.Items.Add(new MenuItem("Zamknij Guarda", null,
                async (_, _) => await ExitRequestedByUser()));
            // Attaching the strip gives the icon its right-click menu.
            _trayIcon.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Tries three sources in turn and always returns an icon: the WPF resource, then a file
        /// under Resources beside the executable, then the stock application icon.
        /// </summary>
        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var uri = new Uri("/Resources/Guard.ico", UriKind.Relative);
                // A missing or failing resource falls through to the disk lookup.
                var stream = Application.GetResourceStream(uri)?.Stream;
                if (stream != null)
                    return new System.Drawing.Icon(stream);
            }
            catch { /* fall through to disk */ }
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Resources", "Guard.ico");
                // Checked first so a missing file goes straight to the stock icon.
                if (File.Exists(path))
                    return new System.Drawing.Icon(path);
            }
            catch { }
            // Last fallback, so the tray icon is never left without an image.
            return System.Drawing.SystemIcons.Application;
        }

        /// <summary>
        /// Restores the window from hidden or minimized and brings it to the front.
        /// </summary>
        private void ShowMain()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Toggling Topmost on and off raises the window above other windows without leaving it
            // pinned there.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Wyjście z Guarda na żądanie użytkownika (menu tray).
        /// Gdy aplikacja działa, pytamy, czy zatrzymać ją razem z Guardem:
        /// w trybie usługi zatrzymujemy usługę, w trybie GuardLaunched — aplikację-dziecko przy zamykaniu.
        /// </summary>
        private async Task ExitRequestedByUser()
        {
            // Decides both the wording of the question and whether the child process or the
            // service is stopped.
            var gl = _worker.Type == InstallType.GuardLaunched;

            // The question is asked only when an installed app is running; otherwise Guard exits
            // at once.
            if (_worker.IsAnyInstalled && _worker.IsRunning)
            {
                var q = gl
                    ? $"Czy zatrzymać też aplikację {AppState.ServiceDisplayName}?\n\n" +
                      "Tak — aplikacja zostanie zatrzymana: statystyki przestaną się zbierać.\n" +
                      "Nie — Guard się zamknie, a aplikacja zostanie uruchomiona (ale bez nadzoru Guarda nie wystartuje ponownie po ewentualnym zatrzymaniu).\n" +
                      "Anuluj — nic nie zamykaj."
                    : $"Czy zatrzymać też usługę {AppState.ServiceDisplayName}?\n\n" +
                      "Tak — usługa zostanie zatrzymana: statystyki przestaną się zbierać.\n" +
                      "Nie — Guard się zamknie, a usługa będzie dalej działać w tle.\n" +
                      "Anuluj — nic nie zamykaj.";
                var answer = MessageBox.Show(this, q, "PelvoTor Guard — zamykanie",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel leaves everything running, including this Guard.
                if (answer == MessageBoxResult.Cancel) return;
                if (answer == MessageBoxResult.Yes)
                {
                    // GuardLaunched: aplikację-dziecko zatrzyma worker w DoExit (StopAsync);
                    // usługę zatrzymujemy tutaj.
                    var stopChild = gl;
                    // In service mode the service is stopped here through DoStop, which asks its
                    // own confirmation first.
                    if (!gl) await DoStop();
                    // The child process, if any, is stopped by the worker inside DoExit.
                    DoExit(stopChild);
                    return;
                }
            }

            // Reached when nothing is running or the user answered No, so the app is left as it
            // is.
            DoExit();
        }

        /// <param name="stopChild">Prośba do workera o zatrzymanie aplikacji-dziecka
        /// przy zamykaniu („Tak” w pytaniu przy wyjściu; „Nie” = aplikacja zostaje
        /// działać bez nadzoru Guarda).</param>
        private void DoExit(bool stopChild = false)
        {
            // Set first so the Closing event raised by Shutdown lets the window close instead of
            // hiding it.
            _reallyClose = true;
            if (_trayIcon != null)
            {
                // Hidden before disposal so the icon leaves the notification area at once.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            // Waits synchronously for the worker to stop; any exception is ignored so shutdown
            // still happens.
            try { _worker.StopAsync(stopChild).GetAwaiter().GetResult(); } catch { /* ignore */ }
            // Application-wide shutdown, which also closes this window.
            Application.Current.Shutdown();
        }

        // ---------- GUI buttons ----------

        private async void BtnStart_Click(object sender, RoutedEventArgs e) => await DoStart();
        /// <summary>
        /// Same path as the tray menu, including the stop confirmation.
        /// </summary>
        private async void BtnStop_Click(object sender, RoutedEventArgs e) => await DoStop();
        private async void BtnRestart_Click(object sender, RoutedEventArgs e) => await DoRestart();
        /// <summary>
        /// Opens the app's web address in the default browser.
        /// </summary>
        private void BtnBrowser_Click(object sender, RoutedEventArgs e) => OpenBrowser();

        /// <summary>
        /// Opens Explorer with the log file selected.
        /// </summary>
        private void BtnOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Makes sure the data directory exists before the log file is touched.
                AppState.EnsureDataDir();
                // An empty file is created when none exists, so Explorer has a file to select.
                if (!File.Exists(AppState.LogFile))
                    File.WriteAllText(AppState.LogFile, "");
                // The quotes keep a log path with spaces as a single /select target.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{AppState.LogFile}\"")
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex) { ShowError("Nie udało się otworzyć logu", ex); }
        }

        /// <summary>
        /// Asks the worker for a fresh status; the result comes back through StatusChanged.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _worker.Refresh();

        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
            => await CheckAndOfferUpdate();

        /// <summary>
        /// Relaunches with --install and exits this instance, as the automatic prompt does.
        /// </summary>
        private void BtnInstall_Click(object sender, RoutedEventArgs e) => RelaunchSelf("--install");

        /// <summary>
        /// Asks for confirmation before relaunching with --reconfigure; the current mode is named
        /// in the question.
        /// </summary>
        private void BtnChangeMode_Click(object sender, RoutedEventArgs e)
        {
            var current = _worker.Type switch
            {
                InstallType.WindowsService => "usługa systemowa",
                InstallType.GuardLaunched => "aplikację uruchamia i pilnuje Guard",
                _ => "—",
            };
            // Only an explicit Yes relaunches; closing the dialog does nothing.
            if (MessageBox.Show(this,
                    $"Obecny tryb pracy {AppState.ServiceDisplayName}: {current}.\n\n" +
                    "Zmiana trybu najpierw wyłączy obecny tryb, a potem otworzy okno wyboru nowego. " +
                    "Baza statystyk i wszystkie ustawienia pozostają nienaruszone.\n\n" +
                    "Jeśli zamkniesz okno wyboru bez wskazania trybu — aplikacja pozostanie wyłączona (możesz włączyć ją później ponownie z tego okna).\n\n" +
                    "Kontynuować?",
                    "PelvoTor Guard — zmiana trybu pracy",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                RelaunchSelf("--reconfigure");
        }

        /// <summary>
        /// Starts a new instance with the given argument, then exits this one through DoExit.
        /// </summary>
        private void RelaunchSelf(string arg)
        {
            try
            {
                // The same executable path rule as elsewhere: ProcessPath first, then the main
                // module.
                Process.Start(new ProcessStartInfo(
                    Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!, arg)
                { UseShellExecute = true });
                // Reached only if Process.Start did not throw; on failure this instance keeps
                // running and shows the error.
                DoExit();
            }
            catch (Exception ex) { ShowError($"Nie udało się uruchomić {arg}", ex); }
        }

        /// <summary>
        /// The action runs on the thread pool inside RunOpAsync, which handles refresh, logging and
        /// access-denied errors.
        /// </summary>
        private async Task DoStart()
        {
            await RunOpAsync("Start", "start", () =>
            {
                // Start ręczny = jawna decyzja użytkownika — kasujemy blokadę
                // UserStopped, żeby Guard mógł znów nadzorować aplikację.
                _worker.UserStopped = false;
                switch (_worker.Type)
                {
                    case InstallType.WindowsService:
                        // Waits up to 20 seconds for the service.
                        ServiceHost.Start(AppState.ServiceName, TimeSpan.FromSeconds(20));
                        break;
                    case InstallType.GuardLaunched:
                        // When AppLauncher is null, nothing is launched.
                        _worker.AppLauncher?.EnsureRunning();
                        break;
                }
            });
        }

        /// <summary>
        /// The stop runs only after the user confirms the mode-specific warning with OK.
        /// </summary>
        private async Task DoStop()
        {
            // Only WindowsService gets the service wording; every other type gets the
            // Guard-launched text.
            var warning = _worker.Type == InstallType.WindowsService
                ? "Zatrzymać aplikację PelvoTor?\n\n" +
                  "Zostanie zatrzymana i NIE uruchomi się ponownie sama — aż klikniesz \"Start\".\n\n" +
                  "Uwaga: po ponownym uruchomieniu komputera usługa wstanie automatycznie (jest ustawiona jako \"Automatyczny\").\n\n" +
                  "Żeby wyłączyć ją CAŁKOWICIE (również po restarcie komputera): kliknij \"Zmień tryb pracy…\" i zamknij okno wyboru bez wskazywania trybu — usługa zostanie wtedy ODINSTALOWANA i możesz spokojnie zamknąć to okno."
                : "Zatrzymać aplikację PelvoTor?\n\n" +
                  "Zostanie zatrzymana i Guard NIE uruchomi jej ponownie — aż klikniesz \"Start\".\n\n" +
                  "Uwaga: po ponownym uruchomieniu komputera (po zalogowaniu) Guard uruchomi ją automatycznie.\n\n" +
                  "Żeby wyłączyć ją CAŁKOWICIE: kliknij \"Zmień tryb pracy…\" i zamknij okno wyboru bez wskazywania trybu — automatyczne uruchamianie zostanie wtedy USUNIĘTE i możesz zamknąć to okno.";

            if (MessageBox.Show(this, warning, GuardLabel,
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            // Reaches the stop action only after OK; Cancel returns above.
            await RunOpAsync("Stop", "stop", () =>
            {
                // Intencja użytkownika "zatrzymaj teraz" → Guard nie wskrzesza apki,
                // dopóki użytkownik nie kliknie "Start".
                _worker.UserStopped = true;
                switch (_worker.Type)
                {
                    case InstallType.WindowsService:
                        ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(20));
                        break;
                    case InstallType.GuardLaunched:
                        _worker.AppLauncher?.Stop();
                        break;
                }
            });
        }

        /// <summary>
        /// Restart asks for no confirmation, unlike Stop.
        /// </summary>
        private async Task DoRestart()
        {
            await RunOpAsync("Restart", "restart", () =>
            {
                // Cleared so that an earlier Stop does not keep the restarted app blocked from
                // supervision.
                _worker.UserStopped = false;
                switch (_worker.Type)
                {
                    case InstallType.WindowsService:
                        // The 40-second limit covers both the stop and the start halves of a
                        // service restart.
                        ServiceHost.Restart(AppState.ServiceName, TimeSpan.FromSeconds(40));
                        break;
                    case InstallType.GuardLaunched:
                        // The stop and the start run one after the other on the same background
                        // thread.
                        _worker.AppLauncher?.StopForRestart();
                        _worker.AppLauncher?.EnsureRunning();
                        break;
                }
            });
        }

        /// <summary>
        /// Wykonuje operację Start/Stop/Restart. Przy odmowie dostępu (GUI bez
        /// uprawnień administratora) proponuje ponowne wykonanie operacji po zgodzie
        /// UAC (re-launch z <c>--svc-op &lt;op&gt;</c>).
        /// </summary>
        private async Task RunOpAsync(string opName, string elevatedOpArg, Action op)
        {
            // Exactly one outcome per call: success log, elevated offer, or error dialog, followed
            // in every case by a refresh.
            try
            {
                // ServiceHost waits block for up to 40 seconds, so the action runs off the UI
                // thread.
                await Task.Run(op);
                Logger.Log("UI", $"{opName}: OK");
            }
            catch (Exception ex) when (IsAccessDenied(ex))
            {
                Logger.Log("UI", $"{opName}: ACCESS DENIED");
                // Retries the same operation elevated instead of showing the raw access-denied
                // error.
                await OfferElevatedOpAsync(opName, elevatedOpArg);
            }
            catch (Exception ex)
            {
                Logger.Log("UI", $"{opName}: {ex.Message}");
                ShowError($"{opName} nie powiodła się", ex);
            }
            finally
            {
                // Refreshes after every outcome, so the buttons reflect what actually happened.
                _worker.Refresh();
            }
        }

        /// <summary>
        /// Walks the InnerException chain, so a Win32Exception with code 5 wrapped inside another
        /// exception is still found.
        /// </summary>
        private static bool IsAccessDenied(Exception ex)
        {
            // Native code 5 is the Win32 access-denied error; for example, an
            // InvalidOperationException wrapping Win32Exception(5) returns true.
            for (var e = ex; e != null; e = e.InnerException)
                if (e is Win32Exception w && w.NativeErrorCode == 5) return true;
            return false;
        }

        /// <summary>
        /// Pyta użytkownika o zgodę UAC i wykonuje <paramref name="opArg"/> przez
        /// re-launch z <c>--svc-op &lt;op&gt;</c> + <c>runas</c>. Ten wariant
        /// działa tylko dla trybu <c>WindowsService</c>.
        /// Exit code 0 = wynik OK; w przeciwnym razie pokazujemy zapisany powód błędu.
        /// </summary>
        private async Task OfferElevatedOpAsync(string opName, string opArg)
        {
            // Only the service can be controlled by an elevated --svc-op process; in other modes
            // only a warning is shown.
            if (_worker.Type != InstallType.WindowsService)
            {
                MessageBox.Show(this,
                    $"{opName} — odmowa dostępu. Operacja wymaga uprawnień administratora.",
                    "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The elevated copy receives, for example, "--svc-op stop".
                var psi = new ProcessStartInfo(
                    Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!,
                    $"--svc-op {opArg}")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                };
                // Process.Start can return null; that case is turned into an exception so it gets
                // the generic error dialog.
                var proc = Process.Start(psi);
                if (proc == null) throw new InvalidOperationException("Nie udało się uruchomić procesu.");
                // Waits without blocking the UI thread.
                await proc.WaitForExitAsync();
                // A nonzero exit code means failure, and the reason is read from the result file.
                if (proc.ExitCode != 0)
                {
                    MessageBox.Show(this,
                        $"{opName} nie powiódł się.\n\n" + TryReadSvcOpError(),
                        "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Win32Exception)
            {
                // użytkownik anulował UAC — Guard cichy
            }
            catch (Exception ex)
            {
                // Any other start or wait failure ends in an error dialog.
                ShowError($"{opName} nie powiodła się", ex);
            }
            finally
            {
                // Refreshes whatever the outcome, including a cancelled UAC prompt.
                _worker.Refresh();
            }
        }

        /// <summary>
        /// Returns the trimmed result-file text, or a pointer to the log when the file is missing,
        /// empty or unreadable.
        /// </summary>
        private static string TryReadSvcOpError()
        {
            try
            {
                if (File.Exists(AppState.SvcOpResultPath))
                {
                    var txt = File.ReadAllText(AppState.SvcOpResultPath).Trim();
                    if (!string.IsNullOrEmpty(txt)) return txt;
                }
            }
            catch { /* ignore */ }
            // The fallback text sends the user to the log button.
            return "Szczegóły w guard.log (przycisk „Pokaż logi”).";
        }

        /// <summary>
        /// Re-launch z <c>--apply-update &lt;url&gt; &lt;type as int&gt;</c> + runas.
        /// Aktualizację wykonuje osobny proces z uprawnieniami administratora;
        /// GUI tylko go uruchamia i czeka na zakończenie.
        /// </summary>
        private async Task ApplyUpdateElevatedAsync(string downloadUrl, InstallType type)
        {
            // Only starts the elevated updater and waits; this method does not inspect the exit
            // code.
            try
            {
                // Quotes become %22 so the URL stays a single quoted argument; for example a"b
                // becomes a%22b. A null URL is passed as an empty quoted argument.
                var safeUrl = downloadUrl?.Replace("\"", "%22");
                var psi = new ProcessStartInfo(
                    Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!,
                    $"--apply-update \"{safeUrl}\" {(int)type}")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                };
                var proc = Process.Start(psi);
                // When Process.Start returns null, the method simply ends without waiting.
                if (proc != null) await proc.WaitForExitAsync();
            }
            catch (Win32Exception)
            {
                // user cancelled UAC — silent
            }
            catch (Exception ex)
            {
                // Update failures other than a cancelled UAC prompt show the exception message.
                ShowError("Aktualizacja nie powiodła się", ex);
            }
        }

        /// <summary>
        /// Shows only the exception message, with the window as owner and the given title.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Przy starcie sprawdza, czy baza danych jest zapisywalna; jeśli nie —
        /// próbuje naprawić uprawnienia (z prośbą o zgodę UAC, gdy trzeba).
        /// </summary>
        private async Task PreflightDbWritableAsync()
        {
            // Failures are only logged, so startup always continues to the worker start.
            try
            {
                // A writable database ends the check quietly.
                if (DbAccessGuard.IsWritable(out var reason)) return;
                Logger.Log("UI.DbReadonly",
                    $"[db-readonly] pre-flight wykrył brak zapisu do bazy: {reason}.");
                // No dialog is shown at startup; the balloon tells the user why a UAC prompt is
                // about to appear.
                await RepairDbWithElevationAsync(announceBalloon: true);
            }
            catch (Exception ex) { Logger.Log("UI.PreflightDb", ex); }
        }

        /// <summary>
        /// Naprawa uprawnień katalogu danych. Jeśli proces tray'a ma uprawnienia
        /// administratora — wywołuje <c>AclHelper.EnsureDataDirRobust</c> wprost.
        /// Inaczej — re-launch z <c>--repair-db</c> po zgodzie UAC.
        /// Na koniec sprawdza zapisywalność bazy przez <c>DbAccessGuard.IsWritable</c>.
        ///
        /// Zwraca true, gdy po naprawie baza jest zapisywalna.
        /// </summary>
        private async Task<bool> RepairDbWithElevationAsync(bool announceBalloon)
        {
            // Assigned by the final IsWritable call, so the failure balloon can quote the reason.
            string? reason;

            // An already elevated process repairs in-process and needs no UAC prompt.
            if (AdminElevation.IsRunningAsAdmin)
            {
                Logger.Log("UI.DbReadonly", "[db-readonly] tray ma uprawnienia administratora — naprawiam wprost.");
                // The ACL work runs on the thread pool so the UI stays responsive.
                await Task.Run(() => AclHelper.EnsureDataDirRobust(AppState.CommonDataDir));
            }
            else
            {
                // True only on the startup path, where no dialog precedes the UAC prompt.
                if (announceBalloon)
                {
                    _trayIcon?.ShowBalloonTip(
                        6000,
                        GuardLabel,
                        "Naprawiam uprawnienia bazy danych (poproszę o zgodę administratora).",
                        ToolTipIcon.Info);
                }

                // Process.Start and WaitForExit block, so the elevated repair runs on the thread
                // pool.
                var repairOk = await Task.Run(() =>
                {
                    try
                    {
                        var psi = new ProcessStartInfo(
                            Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!,
                            "--repair-db")
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                        };
                        // using releases the process handle after the exit code has been read.
                        using var proc = Process.Start(psi);
                        if (proc == null) return false;
                        proc.WaitForExit();
                        // Exit code 0 counts as success; repairOk is only logged.
                        return proc.ExitCode == 0;
                    }
                    catch (Win32Exception)
                    {
                        return false; // użytkownik anulował UAC — cichy
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("UI.RepairDbElevate", ex);
                        return false;
                    }
                });
                Logger.Log("UI.DbReadonly", $"[db-readonly] elewacja --repair-db: ok={repairOk}.");
            }

            // The database check decides the result, not the elevated process's exit code.
            if (DbAccessGuard.IsWritable(out reason))
            {
                _trayIcon?.ShowBalloonTip(
                    4000,
                    GuardLabel,
                    "Uprawnienia bazy naprawione — aplikacja może zapisywać dane.",
                    ToolTipIcon.Info);
                Logger.Log("UI.DbReadonly", "[db-readonly] naprawa OK — baza zapisywalna.");
                return true;
            }

            // Reached when the database is still not writable after either repair path.
            _trayIcon?.ShowBalloonTip(
                8000,
                GuardLabel + " — naprawa nieudana",
                $"Nie udało się naprawić uprawnień bazy ({reason}). Sprawdź logi (przycisk „Pokaż logi”).",
                ToolTipIcon.Error);
            Logger.Log("UI.DbReadonly", $"[db-readonly] naprawa nieudana, reason={reason}.");
            return false;
        }

        /// <summary>
        /// _repairBusy together with the disabled button prevents a second repair while one is
        /// running.
        /// </summary>
        private async void BtnRepairDb_Click(object sender, RoutedEventArgs e)
        {
            if (_repairBusy) return;

            // A writable database skips both the confirmation and the UAC prompt.
            if (DbAccessGuard.IsWritable(out _))
            {
                MessageBox.Show(this,
                    "Uprawnienia bazy są w porządku — aplikacja może zapisywać dane. Naprawa nie jest potrzebna.",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var ok = MessageBox.Show(this,
                "Wygląda na to, że aplikacja nie może zapisywać do bazy danych (tylko do odczytu).\n\n" +
                "Guard naprawi uprawnienia plików bazy. Windows poprosi o zgodę administratora (UAC), " +
                "a aplikacja zostanie na chwilę uruchomiona ponownie.\n\nKontynuować?",
                GuardLabel, MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Anything other than Yes cancels without any change.
            if (ok != MessageBoxResult.Yes) return;

            _repairBusy = true;
            btnRepairDb.IsEnabled = false;
            try
            {
                // No startup balloon here, since the user has just confirmed in a dialog.
                var fixedOk = await RepairDbWithElevationAsync(announceBalloon: false);

                // Po udanej naprawie restartujemy działającą aplikację,
                // żeby zaczęła zapisywać z nowymi uprawnieniami.
                if (fixedOk && _worker.IsAnyInstalled && _worker.IsRunning)
                    await DoRestart();

                // Reports the outcome even when no restart was needed.
                MessageBox.Show(this,
                    fixedOk
                        ? "Uprawnienia bazy naprawione — aplikacja może zapisywać dane."
                        : "Nie udało się naprawić uprawnień bazy. Sprawdź logi (przycisk „Pokaż logi”).",
                    GuardLabel, MessageBoxButton.OK,
                    fixedOk ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Unexpected failures, for example from DoRestart, end in an error dialog.
                ShowError("Naprawa uprawnień bazy nie powiodła się", ex);
            }
            finally
            {
                // Always resets the busy flag and the button, and refreshes the status.
                _repairBusy = false;
                btnRepairDb.IsEnabled = true;
                _worker.Refresh();
            }
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address in the default browser.
        /// </summary>
        private void OpenBrowser()
        {
            try { Process.Start(new ProcessStartInfo(AppState.BrowserUrl) { UseShellExecute = true }); }
            catch (Exception ex) { ShowError("Nie udało się otworzyć przeglądarki", ex); }
        }

        // ── updates ────────────────────────────────────────────────────────────

        private async Task CheckAndOfferUpdate()
        {
            // The button is disabled across the whole check and re-enabled in finally.
            btnCheckUpdates.IsEnabled = false;
            try
            {
                // The worker performs the web check.
                var result = await _worker.CheckUpdatesNowAsync();

                // A non-empty error message takes precedence over the other fields of the result.
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    MessageBox.Show(this, result.ErrorMessage, "PelvoTor Guard — sprawdzanie aktualizacji",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // An up-to-date result names the current version.
                if (!result.UpdateAvailable)
                {
                    MessageBox.Show(this,
                        $"Aplikacja jest aktualna (wersja {result.CurrentVersion}).",
                        "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The offer is made only after the result has passed both checks above.
                await OfferUpdateAsync(result);
            }
            catch (Exception ex)
            {
                ShowError("Sprawdzanie aktualizacji nie powiodło się", ex);
            }
            finally
            {
                btnCheckUpdates.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shared by the manual check and the balloon click; it confirms, then updates elevated or
        /// in place.
        /// </summary>
        private async Task OfferUpdateAsync(UpdateCheckResult result)
        {
            // The wording names the child application or the service, to match the install mode.
            var targetLabel = _worker.Type == InstallType.GuardLaunched ? "Aplikacja" : "Usługa";
            var msg = $"Dostępna jest nowa wersja aplikacji PelvoTor: {result.LatestVersion}\n" +
                      $"Aktualnie zainstalowana: {result.CurrentVersion}\n" +
                      "(To NIE jest aktualizacja samego Guarda — Guard aktualizuje się osobno.)\n";
            // A forced update adds a warning line and uses a warning icon.
            if (result.ForceUpdate) msg += "\n⚠ Ta aktualizacja jest wymagana.\n";
            msg += $"\nZainstalować teraz?\n{targetLabel} zostanie zatrzymana na czas aktualizacji (zwykle <1 min).";

            var answer = MessageBox.Show(this, msg, "PelvoTor Guard — nowa wersja",
                MessageBoxButton.YesNo, result.ForceUpdate ? MessageBoxImage.Warning : MessageBoxImage.Question);
            // Declining leaves _pendingAutoCheckResult set, so the balloon action can still offer
            // it.
            if (answer != MessageBoxResult.Yes) return;

            // Checked after the Yes, because an update needs an existing install to replace.
            if (_worker.Type == InstallType.None)
            {
                // Not installed — can't update yet
                MessageBox.Show(this, "Najpierw zainstaluj usługę. Aktualizator nie ma czego nadpisywać.",
                    "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Without administrator rights the update runs in a separate elevated process.
            if (!AdminElevation.IsRunningAsAdmin)
            {
                // Not running as admin: relaunch Guard elevated with --apply-update.
                await ApplyUpdateElevatedAsync(result.DownloadUrl, _worker.Type);
                _worker.Refresh();
                // Cleared so a later balloon click does not offer the same update again.
                _pendingAutoCheckResult = null;
                return;
            }

            // Already admin: apply the update here, with a progress window.
            var installResult = await UpdateProgressWindow.RunAsync(this, result.DownloadUrl, _worker.Type);

            // After an in-process update the status is refreshed before the result message is
            // shown.
            _worker.Refresh();
            _pendingAutoCheckResult = null;
            MessageBox.Show(this, installResult.Message, "PelvoTor Guard — aktualizacja",
                MessageBoxButton.OK, installResult.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Results are filtered on the raising thread, so only actionable updates for an installed
        /// app reach the UI.
        /// </summary>
        private void OnAutoUpdateCheck(UpdateCheckResult result)
        {
            if (!result.UpdateAvailable) return;
            if (_worker.Type == InstallType.None) return;

            // Invoke marshals the field writes and the balloon onto the UI thread.
            Dispatcher.Invoke(() =>
            {
                _pendingAutoCheckResult = result;
                // Overwrites the previous action, so clicking a balloon always follows the latest
                // one shown.
                _activeBalloonAction = BalloonAction.OfferWebUpdate;
                if (_trayIcon != null)
                {
                    var title = result.ForceUpdate
                        ? "PelvoTor Guard — wymagana aktualizacja"
                        : "PelvoTor Guard — nowa wersja";
                    var body = $"Dostępna wersja {result.LatestVersion} (aktualna: {result.CurrentVersion}).\n" +
                               "Kliknij to powiadomienie aby zainstalować.";
                    // The balloon stays up to 15 seconds and uses a warning icon for forced
                    // updates.
                    _trayIcon.ShowBalloonTip(15000, title, body,
                        result.ForceUpdate ? ToolTipIcon.Warning : ToolTipIcon.Info);
                }
            });
        }

        // Akcja wykonywana po kliknięciu ostatnio pokazanego powiadomienia w trayu.
        private BalloonAction _activeBalloonAction = BalloonAction.None;
        // Auto-wykrycie braku instalacji raz na proces — reszta sterowana ręcznie.
        private bool _autoPromptedInstall;

        /// <summary>
        /// Records the downloaded Guard version and points the next balloon click at the swap
        /// offer.
        /// </summary>
        private void OnGuardUpdateDownloaded(string newVersion)
        {
            Dispatcher.Invoke(() =>
            {
                // Stored before the balloon so a click can build the restart question.
                _pendingGuardVersion = newVersion;
                _activeBalloonAction = BalloonAction.GuardSwap;
                // The stored version and action stay set even when the tray icon is already gone.
                if (_trayIcon != null)
                {
                    _trayIcon.ShowBalloonTip(
                        15000,
                        "PelvoTor Guard — nowa wersja Guarda",
                        $"Pobrano wersję {newVersion}. Kliknij aby uruchomić ponownie.\n" +
                        "Jeśli zignorujesz — Guard zaktualizuje się przy następnym starcie.",
                        ToolTipIcon.Info);
                }
            });
        }

        /// <summary>
        /// Clears the balloon action so clicking a health alert does not reopen an older update
        /// offer.
        /// </summary>
        private void OnHealthDown(string title, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // Skipped after DoExit has disposed the icon.
                if (_trayIcon == null) return;
                _activeBalloonAction = BalloonAction.None;
                _trayIcon.ShowBalloonTip(15000, title, message, ToolTipIcon.Error);
            });
        }

        /// <summary>
        /// Like OnHealthDown, but with a shorter info balloon.
        /// </summary>
        private void OnHealthRecovered(string title, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // Skipped after DoExit has disposed the icon.
                if (_trayIcon == null) return;
                // Clears the action as OnHealthDown does, so the click only opens the window.
                _activeBalloonAction = BalloonAction.None;
                _trayIcon.ShowBalloonTip(8000, title, message, ToolTipIcon.Info);
            });
        }

        /// <summary>
        /// Set by ForceGuardSelfUpdateAsync and OnGuardUpdateDownloaded, and read by
        /// OfferGuardRestart.
        /// </summary>
        private string? _pendingGuardVersion;
        /// <summary>
        /// Set only while BtnRepairDb_Click runs a repair.
        /// </summary>
        private bool _repairBusy;

        /// <summary>
        /// Asks the user to restart Guard and apply the pending Guard version.
        /// </summary>
        private void OfferGuardRestart()
        {
            // Without a pending version there is nothing to offer, so a stray balloon click does
            // nothing.
            if (string.IsNullOrEmpty(_pendingGuardVersion)) return;
            // The current assembly version is shown next to the pending one.
            var cur = Assembly.GetExecutingAssembly().GetName().Version;
            var msg =
                $"Pobrano nową wersję Guarda: {_pendingGuardVersion}\n" +
                $"Aktualna: {cur}\n\n" +
                "Uruchomić Guarda ponownie aby zainstalować nową wersję?\n" +
                "(Usługa PelvoTor nie zostanie zatrzymana — restart dotyczy tylko apki tray.)";
            var answer = MessageBox.Show(this, msg, "PelvoTor Guard — aktualizacja Guarda",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Declining simply returns and keeps the pending version stored.
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }
            var selfUpdater = new GuardSelfUpdateService();
            // autoRelaunch is true; when the swap cannot be triggered, a warning is shown and this
            // instance keeps running.
            if (!selfUpdater.TriggerSwapAndExit(autoRelaunch: true))
            {
                MessageBox.Show(this,
                    "Nie udało się uruchomić podmiany pliku. Spróbuj zamknąć i uruchomić Guarda ponownie ręcznie — swap zadziała przy następnym starcie automatycznie.",
                    "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // DoExit is called without stopChild, so a running app is not stopped by this restart.
            DoExit();
        }

        /// <summary>
        /// The click action of the last balloon shown; there are three values.
        /// </summary>
        private enum BalloonAction
        {
            /// <summary>
            /// Used for health balloons and as the initial value; a click only opens the window.
            /// </summary>
            None,
            /// <summary>
            /// A click offers the update stored in _pendingAutoCheckResult.
            /// </summary>
            OfferWebUpdate,
            /// <summary>
            /// A click offers the Guard restart for _pendingGuardVersion.
            /// </summary>
            GuardSwap,
        }
    }
}

using System.ServiceProcess;
using PelvoTor.Guard.Models;

namespace PelvoTor.Guard.Services;

/// <summary>
/// Czysta logika Guarda BEZ okna UI — sprawdza status tego co instalator
/// wymienił (usługa / proces pod nadzorem) i wykonuje akcje, które jej zlecisz.
/// Działa tak samo w obu trybach instalacji. UI subskrybuje <see cref="StatusChanged"/>.
/// </summary>
public sealed class GuardWorker : IDisposable
{
    public InstallType Type { get; private set; } = InstallType.None;
    public ServiceControllerStatus? ServiceStatus { get; private set; }
    public bool ChildAlive { get; private set; }

    /// <summary>Nadzorca procesu (tryb launcher); null poza tym trybem.</summary>
    public AppLauncherService? AppLauncher { get; private set; }

    public bool IsAnyInstalled => Type != InstallType.None;

    /// <summary>Czy aplikacja działa: usługa w stanie Running albo żywy proces w trybie launcher.</summary>
    public bool IsRunning => Type switch
    {
        InstallType.WindowsService => ServiceStatus == ServiceControllerStatus.Running,
        InstallType.GuardLaunched => ChildAlive,
        _ => false,
    };

    // Takt sondowania statusu usługi / procesu aplikacji.
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(3);

    public TimeSpan UpdateCheckInitialDelay { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>Takt pętli aktualizacji (odstęp między kolejnymi cyklami).</summary>
    public TimeSpan UpdateCheckInterval { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Odstęp między zaplanowanymi sprawdzeniami serwera poza nocnym oknem. Default 1h.</summary>
    public TimeSpan PanelCheckInterval { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Lekkie sondowanie procesu aplikacji (endpoint / wykrycie zawieszenia).</summary>
    public TimeSpan HealthCheckInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Ile Z RZĘDU nieudanych prób zaliczamy do "aplikacja nie odpowiada" (anty-flap
    /// przy chwilowym throttling Windowsa na zminimalizowanym procesie).</summary>
    public int HealthFailThreshold { get; init; } = 3;

    /// <summary>Przypomnienie się o wciąż zawieszonej aplikacji nie częściej niż co X minut
    /// (żeby nie spamować systemowymi powiadomieniami).</summary>
    public TimeSpan HealthRenotifyInterval { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Czas rozruchu po starcie usługi, zanim zaczniemy badać zdrowie aplikacji.</summary>
    public TimeSpan HealthStartupGrace { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Takt pętli pilnującej procesu aplikacji (tryb launcher).</summary>
    public TimeSpan LaunchPollInterval { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Termin kolejnego zaplanowanego sprawdzenia serwera aktualizacji.</summary>
    private DateTime _nextPanelCheckDue = DateTime.MinValue;

    public event Action? StatusChanged;
    public event Action<UpdateCheckResult>? UpdateCheckCompleted;
    public event Action<string>? GuardUpdateDownloaded;
    public event Action<UpdateApplyResult>? UpdateApplied;

    /// <summary>Ostrzeżenie gdy aplikacja nie odpowiada na endpoint
    /// przez serię prób. (title, message).</summary>
    public event Action<string, string>? HealthDown;
    /// <summary>Aplikacja znów odpowiada (po wcześniejszym <see cref="HealthDown"/>).</summary>
    public event Action<string, string>? HealthRecovered;

    private CancellationTokenSource? _cts;
    private Task? _statusLoop;
    private Task? _updateLoop;
    private Task? _healthLoop;
    private Task? _launchLoop;

    // Stan cyklu sondowania zdrowia aplikacji.
    private int _healthFails;
    private bool _healthAlertActive;
    private DateTime _lastHealthNotify = DateTime.MinValue;
    /// <summary>Klient HTTP do sondowania lokalnej aplikacji; timeout krótki, żeby
    /// szybko wykryć martwy/zawieszony proces.</summary>
    private static readonly HttpClient _healthHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    /// <summary>True w trakcie wymiany binarki aplikacji — <see cref="LaunchLoopAsync"/> NIE może
    /// wtedy restartować child'a, bo plik byłby w użyciu. Ustawiana w UpdateLoopAsync podczas apply.</summary>
    private volatile bool _suppressLaunch;

    /// <summary>Ustawiana przez UI przyciskami Start/Stop. Gdy user kliknął "Zatrzymaj",
    /// pętle nie wznawiają ani nie sondują aplikacji.</summary>
    private volatile bool _userStopped;

    /// <summary>True gdy user świadomie kliknął przycisk Stop — pętla nadzoru nie wznawia aplikacji.</summary>
    public bool UserStopped { get => _userStopped; set => _userStopped = value; }

    /// <summary>Czy <see cref="StatusChanged"/> został już wysłany co najmniej raz.</summary>
    private bool _notifiedOnce;

    private record struct Snapshot(InstallType Type, ServiceControllerStatus? Status, bool ChildAlive);

    public void Start()
    {
        // Repeat calls while running are ignored. StopAsync clears _cts, so Start can run again
        // afterwards.
        if (_cts != null) return;
        // Upewnij się, że godzina/minuta nocnego okna aktualizacji są ustalone w configu.
        try
        {
            var cfg = PelvoTor.Guard.Models.GuardConfig.EnsureUpdateTimeDrawn(AppState.GuardConfigPath);
            Logger.Log("GuardWorker.Start", $"nocne okno aktualizacji: {cfg.ServiceUpdateCheckHour:00}:{cfg.ServiceUpdateCheckMinute:00}");
        }
        catch (Exception ex) { Logger.Log("GuardWorker.Start", ex); }
        _cts = new CancellationTokenSource();
        // Sondowanie statusu usługi NIE działa w wątku UI.
        _statusLoop = Task.Run(() => StatusLoopAsync(_cts.Token));
        _updateLoop = Task.Run(() => UpdateLoopAsync(_cts.Token));
        _healthLoop = Task.Run(() => HealthLoopAsync(_cts.Token));
        _launchLoop = Task.Run(() => LaunchLoopAsync(_cts.Token));
        Logger.Log("GuardWorker.Start", $"poll={PollInterval.TotalSeconds:F1}s updateCheck=initial+{UpdateCheckInitialDelay.TotalSeconds:F0}s repeat={UpdateCheckInterval.TotalMinutes:F0}m");
    }

    public async Task StopAsync(bool stopChild = false)
    {
        if (_cts == null) return;
        // Loops are cancelled and awaited before AppLauncher is stopped and disposed, so no loop
        // touches it afterwards.
        _cts.Cancel();
        var tasks = new List<Task>();
        if (_statusLoop != null) tasks.Add(_statusLoop);
        if (_updateLoop != null) tasks.Add(_updateLoop);
        if (_healthLoop != null) tasks.Add(_healthLoop);
        if (_launchLoop != null) tasks.Add(_launchLoop);
        // Loop exceptions and cancellations are swallowed, so stopping does not throw.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }

        // Na życzenie zatrzymaj też proces aplikacji.
        if (stopChild)
        {
            try { AppLauncher?.Stop(); } catch (Exception ex) { Logger.Log("GuardWorker.StopChild", ex); }
        }
        try { AppLauncher?.Dispose(); } catch { }

        _cts.Dispose();
        _cts = null;
        _statusLoop = _updateLoop = _healthLoop = _launchLoop = null;
        Logger.Log("GuardWorker.Stop", $"ok (stopChild={stopChild})");
    }

    /// <summary>
    /// Blocks the calling thread until all loops have finished.
    /// </summary>
    public void Dispose()
    {
        // Przy zwalnianiu zatrzymujemy pętle, ale nie proces aplikacji.
        try { StopAsync(stopChild: false).GetAwaiter().GetResult(); } catch { }
    }

    public void Refresh()
    {
        var snap = ReadCurrent();
        ApplyAndNotify(snap);
    }

    /// <summary>
    /// Ręczne sprawdzenie aktualizacji na żądanie ("Sprawdź aktualizacje" na dashboardzie).
    ///
    /// Celowo NIE wywołuje <see cref="UpdateCheckCompleted"/> (to raportuje tylko zaplanowane
    /// cykle). NIE triggeruje auto-apply/prefetch ani force-update — to czysta kontrola.
    /// </summary>
    public async Task<UpdateCheckResult> CheckUpdatesNowAsync(CancellationToken ct = default)
    {
        var result = await UpdateClient.CheckAsync(GuardConfig.Load(AppState.GuardConfigPath).UseBeta, ct).ConfigureAwait(false);
        LastUpdateCheck = result;
        LastUpdateCheckAt = DateTime.Now;
        // Udany check (nawet "brak aktualizacji") przesuwa termin kolejnego zaplanowanego sprawdzenia.
        if (result.ErrorMessage == null) _nextPanelCheckDue = DateTime.Now + PanelCheckInterval;
        return result;
    }

    /// <summary>Ostatni wynik sprawdzenia aktualizacji (lub null, jeśli nie sprawdzano).</summary>
    public UpdateCheckResult? LastUpdateCheck { get; private set; }
    public DateTime? LastUpdateCheckAt { get; private set; }

    /// <summary>Wersja Guarda pobrana przez self-update, oczekująca na podmianę.</summary>
    public string? PendingGuardVersion { get; private set; }

    // ---------- Pętla sprawdzająca status ----------

    private async Task StatusLoopAsync(CancellationToken ct)
    {
        // Publishes state immediately. The loop below waits PollInterval before each later read.
        Refresh();
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            var snap = ReadCurrent();
            ApplyAndNotify(snap);
        }
    }

    /// <summary>
    /// Tryb launcher: co <see cref="LaunchPollInterval"/> upewnia się, że proces aplikacji działa
    /// (chyba że trwa wymiana binarki albo użytkownik zatrzymał aplikację).
    /// </summary>
    private async Task LaunchLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Type is whatever the status loop last published. Before the first snapshot it is
            // None, so nothing is launched.
            try
            {
                // Używamy ostatniego stanu <see cref="Type"/> z ReadCurrent/ApplyAndNotify.
                if (Type == InstallType.GuardLaunched && !_suppressLaunch && !_userStopped)
                {
                    AppLauncher ??= new AppLauncherService();
                    AppLauncher.EnsureRunning();
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Logger.Log("GuardWorker.LaunchLoop", ex); }
            try { await Task.Delay(LaunchPollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // ---------- Pętla sprawdzająca zdrowie aplikacji ----------

    private async Task HealthLoopAsync(CancellationToken ct)
    {
        // Pozwól aplikacji wstać zanim zaczniemy sondowanie — inaczej fałszywy alarm
        // i niepotrzebny restart podczas startu.
        try { await Task.Delay(HealthStartupGrace, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Sondujemy tylko gdy coś jest zainstalowane, user nie zatrzymał aplikacji,
                // a w trybie usługi — gdy usługa jest uruchomiona.
                var ok = IsAnyInstalled && !_userStopped;
                // In service mode a stopped service is not probed, so no failures pile up against
                // an app that is meant to be down.
                if (ok && Type == InstallType.WindowsService)
                {
                    ok = ServiceStatus == ServiceControllerStatus.Running;
                }
                if (ok)
                {
                    var alive = await ProbeAppAliveAsync(ct).ConfigureAwait(false);

                    if (alive)
                    {
                        // Wróciła — kasuj licznik i powiedz użytkownikowi że jest ok (tylko jeśli
                        // wcześniej zaalertowaliśmy).
                        if (_healthAlertActive)
                        {
                            _healthAlertActive = false;
                            Logger.Log("GuardWorker.Health", "aplikacja znów odpowiada — powiadomienie o powrocie");
                            SafeFireHealth(HealthRecovered, AppState.ServiceDisplayName, "Aplikacja fiskalna znów działa.");
                        }
                        _healthFails = 0;
                    }
                    else
                    {
                        _healthFails++;
                        // Example with defaults: three failed probes 30 s apart (each can take up
                        // to 5 s to time out) raise the alert roughly a minute after the first
                        // failure.
                        if (_healthFails >= HealthFailThreshold)
                        {
                            // Tryb launcher: proces żyje, ale nie odpowiada — ubij go,
                            // pętla launchera uruchomi go ponownie.
                            if (Type == InstallType.GuardLaunched && !_healthAlertActive)
                            {
                                var l = AppLauncher;
                                if (l != null)
                                {
                                    Logger.Log("GuardWorker.Health", $"launcher: aplikacja zawieszona ({_healthFails} prób) — ubijam i restartuje proces.");
                                    try { l.StopForRestart(); } catch (Exception ex) { Logger.Log("GuardWorker.Health", ex); }
                                }
                            }
                            var now = DateTime.Now;
                            // The first alert fires immediately. Repeats wait
                            // HealthRenotifyInterval, which is 5 minutes by default.
                            if (!_healthAlertActive || (now - _lastHealthNotify) >= HealthRenotifyInterval)
                            {
                                _healthAlertActive = true;
                                _lastHealthNotify = now;
                                Logger.Log("GuardWorker.Health", $"aplikacja nie odpowiada ({_healthFails} prób z rzędu) — powiadomienie Windows wysłane");
                                SafeFireHealth(HealthDown, AppState.ServiceDisplayName + " — brak odpowiedzi",
                                    "Aplikacja fiskalna nie odpowiada. Paragony mogą się nie wystawiać — sprawdź albo uruchom ponownie.");
                            }
                        }
                    }
                }
                else
                {
                    // Nic do sondowania (brak instalacji, usługa zatrzymana lub stop użytkownika) → kasuj stan.
                    _healthFails = 0;
                    // Because of this reset, after a stop and start the app must again fail
                    // HealthFailThreshold times in a row before any alert.
                    _healthAlertActive = false;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Logger.Log("GuardWorker.HealthLoop", ex); }

            try { await Task.Delay(HealthCheckInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// HTTP GET na <c>localhost:{AppPort}</c>. Odpowiedź z dowolnym statusem = aplikacja żyje;
    /// brak połączenia lub timeout = <c>false</c>. Gdy portu nie da się ustalić albo jest
    /// niepoprawny, zwraca <c>true</c>.
    /// </summary>
    private async Task<bool> ProbeAppAliveAsync(CancellationToken ct)
    {
        int port;
        try { port = GuardConfig.Load(AppState.GuardConfigPath).AppPort; }
        catch { return true; /* cicha niepewność → benefit of the doubt */ }
        // An unusable port is treated as alive, so a bad AppPort never raises alerts or kills the
        // process.
        if (port is < 1 or > 65535) return true;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{port}/");
            // ResponseHeadersRead — bez pobierania treści.
            using var _ = await _healthHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return true; // jakikolwiek status to potwierdzenie że aplikacja żyje
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            // Odmowa połączenia, timeout itp. — aplikacja nie odpowiada.
            return false;
        }
    }

    private static void SafeFireHealth(Action<string, string>? ev, string title, string msg)
    {
        try { ev?.Invoke(title, msg); } catch (Exception ex) { Logger.Log("GuardWorker.HealthNotify", ex); }
    }

    /// <summary>
    /// Ustala bieżący stan: najpierw Windows Service (gdy zainstalowana), inaczej tryb launcher
    /// (RunMode = "launcher") ze sprawdzeniem żywotności procesu, w pozostałych przypadkach brak instalacji.
    /// </summary>
    private Snapshot ReadCurrent()
    {
        // An installed service takes precedence over RunMode=launcher in the config.
        if (ServiceHost.IsInstalled(AppState.ServiceName))
        {
            var st = ServiceHost.GetStatus(AppState.ServiceName);
            return new Snapshot(InstallType.WindowsService, st, false);
        }
        // Tryb launcher: nie ma usługi, tylko proces aplikacji zarządzany przez Guarda.
        if (string.Equals(GuardConfig.Load(AppState.GuardConfigPath).RunMode, "launcher", StringComparison.OrdinalIgnoreCase))
        {
            AppLauncher ??= new AppLauncherService();
            var alive = AppLauncher.IsAlive();
            return new Snapshot(InstallType.GuardLaunched, null, alive);
        }
        return new Snapshot(InstallType.None, null, false);
    }

    /// <summary>Publikuje snapshot tylko gdy zmienił się stan — pętla chodzi co 3 s.</summary>
    private void ApplyAndNotify(Snapshot snap)
    {
        // _notifiedOnce forces the first publish even when the snapshot equals the default state
        // (None, null, false), so subscribers always get an initial StatusChanged.
        if (_notifiedOnce &&
            snap.Type == Type &&
            snap.Status == ServiceStatus &&
            snap.ChildAlive == ChildAlive) return;

        _notifiedOnce = true;
        Type = snap.Type;
        ServiceStatus = snap.Status;
        ChildAlive = snap.ChildAlive;
        try { StatusChanged?.Invoke(); }
        catch (Exception ex) { Logger.Log("GuardWorker.StatusChanged", ex); }
    }

    // ---------- Pętla sprawdzająca aktualizacje ----------

    /// <summary>
    /// Co <see cref="UpdateCheckInterval"/>: sprawdza serwer (gdy minął <see cref="PanelCheckInterval"/>
    /// albo trwa nocne okno), pobiera paczkę, stosuje ją w trybie launcher gdy
    /// <see cref="ShouldApplyNow"/> na to pozwala, a na koniec sprawdza self-update Guarda.
    /// </summary>
    private async Task UpdateLoopAsync(CancellationToken ct)
    {
        // The first cycle after this delay counts as initial, so it may apply an update or swap
        // Guard outside the night window.
        try { await Task.Delay(UpdateCheckInitialDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        var guardSelfUpdate = new GuardSelfUpdateService();
        bool isInitialIteration = true;
        while (!ct.IsCancellationRequested)
        {
            // Re-czytaj config per cykl — User zmienia AutoUpdateEnabled/UseBeta bez restartu Guarda.
            var cfg = GuardConfig.Load(AppState.GuardConfigPath);
            // Przytnij log.txt do limitu z configu przed zapisami w tym cyklu.
            Logger.TrimToMaxSize(cfg.LogMaxSizeMb);

            // Sprawdzenie serwera gdy minął termin albo trwa nocne okno.
            var panelDue = DateTime.Now >= _nextPanelCheckDue
                || IsInsideNightWindow(DateTime.Now, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute);

            try
            {
                // With nothing installed the server is not asked and _nextPanelCheckDue never
                // advances, so panelDue stays true on every cycle.
                if (panelDue && Type != InstallType.None)
                {
                    var result = await UpdateClient.CheckAsync(cfg.UseBeta, ct).ConfigureAwait(false);
                    LastUpdateCheck = result;
                    LastUpdateCheckAt = DateTime.Now;
                    // Termin przesuwany TYLKO gdy check zakończył się sukcesem (bez ErrorMessage).
                    // Przy błędzie następny cykl spróbuje ponownie.
                    if (result.ErrorMessage == null)
                        _nextPanelCheckDue = DateTime.Now + PanelCheckInterval;
                    Logger.Log("GuardWorker.UpdateCheck", $"current={result.CurrentVersion} latest={result.LatestVersion} available={result.UpdateAvailable} force={result.ForceUpdate} channel={(cfg.UseBeta ? "beta" : "stable")}");
                    try { UpdateCheckCompleted?.Invoke(result); }
                    catch (Exception ex) { Logger.Log("GuardWorker.UpdateCheckCompleted", ex); }
                }

                // Pobierz paczkę gdy wykryta dostępna aktualizacja.
                var lastResult = LastUpdateCheck;
                // LastUpdateCheck can also come from CheckUpdatesNowAsync, so a manual check's
                // result drives prefetch and apply in the next cycle.
                if (lastResult != null && lastResult.UpdateAvailable && !string.IsNullOrEmpty(lastResult.DownloadUrl) && Type != InstallType.None)
                {
                    var r = lastResult;
                    // Skips the download when this version is already prefetched, so the 5-minute
                    // loop does not fetch the package on every cycle.
                    if (!UpdateApplier.IsPrefetchedFor(r.LatestVersion))
                    {
                        Logger.Log("GuardWorker.Prefetch", $"pobieram {r.LatestVersion} (force={r.ForceUpdate})");
                        var ok = await UpdateApplier.PrefetchAsync(r.DownloadUrl!, r.LatestVersion!, progress: null, ct).ConfigureAwait(false);
                        Logger.Log("GuardWorker.Prefetch", ok ? "OK" : "FAIL — sprobuje ponownie za 30 min.");
                    }

                    // AUTO-APPLY: tylko gdy force, noc lub pierwszy cykl.
                    if (Type == InstallType.WindowsService
                        && ShouldApplyNow(r.ForceUpdate, isInitialIteration, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute))
                    {
                        // Tryb usługi: Guard nie aplikuje aktualizacji; paczka zostaje pobrana na później.
                        Logger.Log("GuardWorker.AutoApply", $"tryb uslugi: Guard NIE aplikuje Web {r.LatestVersion} (usluga aktualizuje sie sama w nocnym oknie). Paczka prefetchowana, czeka.");
                    }
                    else if (Type == InstallType.GuardLaunched
                        && ShouldApplyNow(r.ForceUpdate, isInitialIteration, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute))
                    {
                        Logger.Log("GuardWorker.AutoApply", $"applikuje Web update {r.LatestVersion} (force={r.ForceUpdate} initial={isInitialIteration})");
                        // Set before the apply and cleared in finally, so the launch loop resumes
                        // even if the apply throws or is cancelled.
                        _suppressLaunch = true;
                        UpdateApplyResult applyResult;
                        try { applyResult = await UpdateApplier.ApplyPrefetchedAsync(Type, progress: null, ct).ConfigureAwait(false); }
                        finally { _suppressLaunch = false; }
                        Logger.Log("GuardWorker.AutoApply", $"result ok={applyResult.Ok} msg={applyResult.Message}");
                        try { UpdateApplied?.Invoke(applyResult); } catch (Exception ex) { Logger.Log("GuardWorker.UpdateApplied", ex); }
                        // Po sukcesie czyścimy LastUpdateCheck, żeby następny cykl sprawdził świeżo
                        // i nie próbował aplikować ponownie.
                        if (applyResult.Ok) { LastUpdateCheck = null; _nextPanelCheckDue = DateTime.MinValue; }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Logger.Log("GuardWorker.UpdateLoop", ex); }

            // Self-update Guarda. Przy force/pierwszym cyklu/nocy → podmiana NATYCHMIAST.
            try
            {
                // Self-update follows panelDue. With nothing installed, that means a Guard check
                // on every UpdateCheckInterval.
                var selfUpdated = panelDue
                    ? await guardSelfUpdate.CheckAndDownloadAsync(cfg.UseBeta, progress: null, ct).ConfigureAwait(false)
                    : null;
                // CheckAndDownloadAsync keeps returning the version that is waiting. Comparing
                // with PendingGuardVersion fires the event and attempts the swap only once per
                // version.
                if (!string.IsNullOrEmpty(selfUpdated) && selfUpdated != PendingGuardVersion)
                {
                    PendingGuardVersion = selfUpdated;
                    try { GuardUpdateDownloaded?.Invoke(selfUpdated); }
                    catch (Exception ex) { Logger.Log("GuardWorker.GuardUpdateDownloaded", ex); }

                    // The force flag comes from the application's last check, not from the Guard
                    // package. It is false when no check result is held.
                    var guardForce = LastUpdateCheck?.ForceUpdate ?? false;
                    if (guardForce || isInitialIteration || IsInsideNightWindow(DateTime.Now, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute))
                    {
                        Logger.Log("GuardWorker.GuardSelfSwap", $"force/initial/night → triggeruje swap Guarda do {selfUpdated}");
                        if (guardSelfUpdate.TriggerSwapAndExit(force: true))
                        {
                            Logger.Log("GuardWorker.GuardSelfSwap", "Environment.Exit(0) — oddaje exe swap.cmd.");
                            // autoRelaunch is left false, so swap.cmd copies files but does not
                            // start Guard again. Exiting releases the exe the script is waiting
                            // on.
                            Environment.Exit(0);
                        }
                        Logger.Log("GuardWorker.GuardSelfSwap", "swap Guarda nie wystartowal — petla aktualizacji dziala dalej.");
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Logger.Log("GuardWorker.GuardSelfCheck", ex); }

            // Cleared only after both the application and the self-update blocks, so both treat
            // the first cycle as initial.
            isInitialIteration = false;
            // Odczekaj do następnego cyklu.
            try { await Task.Delay(UpdateCheckInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Uses local time, matching the night window, which is configured in local hours.
    /// </summary>
    private static bool ShouldApplyNow(bool force, bool initial, int nightHour, int nightMinute) =>
        ShouldApplyNowAt(force, initial, nightHour, nightMinute, DateTime.Now);

    /// <summary>
    /// Pure-logic AutoApply decision — wydzielone żeby dało się przetestować bez czekania na
    /// rzeczywistą noc. Reguły: force-update, nocne okno albo pierwszy cykl po starcie Guarda.
    /// </summary>
    internal static bool ShouldApplyNowAt(bool force, bool initial, int nightHour, int nightMinute, DateTime now)
    {
        if (force) return true;                                         // force bez ograniczeń czasowych (nadrzędne)
        if (IsInsideNightWindow(now, nightHour, nightMinute)) return true; // nocne okno
        if (initial) return true;                                       // pierwszy cykl po starcie
        return false;                                                   // dzień — czekaj na noc lub force
    }

    /// <summary>
    /// Czy <paramref name="now"/> mieści się w 60-minutowym oknie zaczynającym się o
    /// <paramref name="nightHour"/>:<paramref name="nightMinute"/> (czas lokalny, z przejściem
    /// przez północ). Niepoprawna godzina → 2, niepoprawna minuta → 0.
    /// </summary>
    private static bool IsInsideNightWindow(DateTime now, int nightHour, int nightMinute)
    {
        // Out-of-range config values fall back to 02:00 rather than disabling the window.
        int h = nightHour is >= 0 and <= 23 ? nightHour : 2;
        int m = nightMinute is >= 0 and <= 59 ? nightMinute : 0;
        int nowMin = now.Hour * 60 + now.Minute;
        int targetMin = h * 60 + m;
        // C# % keeps the sign of the dividend, so 1440 is added before the second modulo. Example:
        // a window at 23:30 (1410) and now 00:10 (10) give (10-1410)%1440 = -1400, then +1440 =
        // 40, which is under 60, so the window spans midnight.
        int diff = ((nowMin - targetMin) % 1440 + 1440) % 1440;
        return diff < 60; // 60 min okno
    }
}

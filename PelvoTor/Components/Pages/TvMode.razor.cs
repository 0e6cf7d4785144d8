using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvoTor.Configuration;
using PelvoTor.Data;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using static PelvoTor.Services.ProductStatsService;

namespace PelvoTor.Components.Pages;

[Authorize(Policy = "tv")]
[Layout(typeof(PelvoTor.Components.Layout.TvLayout))]
[Route("/tv")]
public partial class TvMode : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ProductStatsService ProductStatsSvc { get; set; } = default!;
    [Inject] private CourierShipmentsService CourierSvc { get; set; } = default!;
    [Inject] private BonusRateHistoryService RateHistoryService { get; set; } = default!;
    [Inject] private OrderStatisticsService StatsService { get; set; } = default!;
    [Inject] private ApplicationDbContext DbContext { get; set; } = default!;

    private List<BonusRateHistory> rateHistory = new();   // kurs z dnia — do przeliczeń

    // Aktywny proces (Picking / Packing) — wszystkie wykresy i cboxy czytają z tego samego stanu.
    private string activeProcess = "collecting";

    private AppSettings? settings;
    private DailyKpiData? weekKpiData;
    private DailyKpiData? todayKpiData;
    private CourierShipmentsSummary? courierSummary;

    // Wynik slajdu „DO ZEBRANIA WG GRUP” (null, gdy grupy wyłączone lub odczyt się nie powiódł).
    private ProductGroupPendingResult? groupPending;

    private DateTime currentTime = DateTime.Now;

    // Slajdy emitowane na ekran = kolejność katalogu, minus filtry ustawień i minus
    // wyłączone ręcznie w „Tryb bez WMS → Tryb TV”. Budowane w RefreshData.
    private List<string> activeSlideKeys = new();
    private List<string> slideOverrides = new();   // świeży odczyt ze SQL w RefreshData
    private int slideDurationSeconds = 15;        // czas jednego slajdu (auto-przejście) — osobne ustawienie
    private Timer? refreshTimer;
    private Timer? clockTimer;
    private Timer? slideTimer;
    private string theme = "dark";
    private bool _refreshing = false;
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    // Przełączniki z ustawień, od których zależy lista slajdów.
    private bool normsOn;
    private bool workloadOn;
    private bool groupsOn;

    // Skala czcionki danych (liczby, nazwy, wartości w tabelach i wykresach) — każdy slajd
    // ma własny współczynnik, persystowany w localStorage. Zakres 0.5–2×.
    private const double DataFontMin = 0.5d;
    private const double DataFontMax = 2.0d;
    private const double DataFontStep = 0.1d;

    // Czas wyświetlania jednego slajdu — wspólny dla wszystkich ekranów.
    // Zakres 5–120 s (krok 5 przy przyciskach +/−).
    private const int SlideDurationDefault = 15;
    private const int SlideDurationMin = 5;
    private const int SlideDurationMax = 120;
    private const int SlideDurationStep = 5;

    private bool _themeLoaded = false;
    private bool dateBarVisible = false;

    // Pauza auto-przejścia slajdów (nie czasu życia slajdu — slideDurationSeconds pozostaje
    // bez zmian, zmieniana tylko przyciskami +/−). Przy pauzie licznik tyka, ale nie przełącza
    // slajdu, dopóki nie kliknięto „Wznów".
    private bool slidesPaused = false;

    private void ToggleDateBar()
    {
        dateBarVisible = !dateBarVisible;
    }

    private void TogglePause()
    {
        slidesPaused = !slidesPaused;
        if (!slidesPaused)
        {
            // Resuming gives the current slide a full slideDurationSeconds, not whatever remained
            // of the old interval.
            RestartSlideTimer();
        }
    }

    // Ustawienie CZASU jednego slajdu (ten sam czas dla wszystkich slajdów — bez przełącznika
    // per slajd) + restart licznika auto-przejścia + persystencja w localStorage (jak „tryb
    // widoku/motyw").
    private async Task SetSlideDuration(int newDuration)
    {
        var clamped = Math.Clamp(newDuration, SlideDurationMin, SlideDurationMax);
        // Returning early on an unchanged value also skips the timer restart. Pressing + at 120 s
        // does not reset the countdown.
        if (clamped == slideDurationSeconds)
        {
            return;
        }

        slideDurationSeconds = clamped;
        RestartSlideTimer();

        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", "tv-slide-duration", slideDurationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch
        {
            // local storage nieosiągalny → swobodnie kontynuuj, czas pozostaje sesyjnym ustawieniem
        }
    }

    /// <summary>
    /// Steps past the bounds are clamped: 120 + 5 stays 120, and 5 − 5 stays 5.
    /// </summary>
    private Task IncreaseSlideDuration() => SetSlideDuration(slideDurationSeconds + SlideDurationStep);
    private Task DecreaseSlideDuration() => SetSlideDuration(slideDurationSeconds - SlideDurationStep);

    // Persystencja wybranego zakresu dat (szybki przycisk lub niestandardowy zakres) — ten sam
    // mechanizm co „Czas" powyżej (patrz SetSlideDuration).
    private async Task PersistCalendarRangeAsync()
    {
        try
        {
            // "custom" marks a hand-picked range, and only that case stores explicit dates. Quick
            // ranges are recomputed from today on load, so "week" follows the calendar.
            await JS.InvokeVoidAsync("localStorage.setItem", "tv-cal-quick", tvQuickDate ?? "custom");
            if (tvQuickDate == null)
            {
                await JS.InvokeVoidAsync("localStorage.setItem", "tv-cal-start", tvCalStartDate.ToString("yyyy-MM-dd"));
                await JS.InvokeVoidAsync("localStorage.setItem", "tv-cal-end", tvCalEndDate.ToString("yyyy-MM-dd"));
            }
        }
        catch
        {
            // local storage nieosiągalny → swobodnie kontynuuj, zakres pozostaje sesyjnym ustawieniem
        }
    }

    // Współczynnik czcionki danych per slajd — ustawiany przyciskami A−/A+/reset na bieżącym
    // slajdzie i persystowany w localStorage. Jeden slot na slajd katalogu (kolejność
    // MetricCatalog.TvSlides), domyślnie 1.0.
    private double[] dataFontScales = Enumerable.Repeat<double>(1.0d, CatalogCount).ToArray();
    // Współczynnik rozmiaru tytułu per slajd — ten sam mechanizm co dla czcionki danych.
    private double[] titleFontScales = Enumerable.Repeat<double>(1.0d, CatalogCount).ToArray();

    // Zakres dat kalendarzy i slajdu grup — domyślnie bieżący tydzień (pon → dziś), ustalany w
    // pasku dat trybu TV; wykresy i TOP 10 pozostają „dziś".
    private DateTime tvCalStartDate = GetMondayOfCurrentWeek();
    private DateTime tvCalEndDate = DateTime.Today;
    private DateTime tvPendingStartDate = GetMondayOfCurrentWeek();
    private DateTime tvPendingEndDate = DateTime.Today;
    private string? tvQuickDate = "week"; // "today", "week", "prevweek" lub null dla niestandardowego zakresu

    // Efektywna lista slajdów = statyczny katalog odfiltrowany ustawieniami i ręcznymi
    // wyłączeniami (logika widoczności w MetricCatalog.TvSlideEffectiveVisible).
    private void RebuildActiveSlides()
    {
        activeSlideKeys = MetricCatalog.TvSlides
            .Where(s => MetricCatalog.TvSlideEffectiveVisible(s, normsOn, workloadOn, groupsOn, slideOverrides))
            .Select(s => s.Key)
            .ToList();
        // A shorter slide list after a settings change would leave the index out of range, so it
        // restarts at the first slide.
        if (currentSlide >= activeSlideKeys.Count)
        {
            currentSlide = 0;
        }
    }

    private int currentSlide = 0;
    private int SlideCount => activeSlideKeys.Count;
    /// <summary>
    /// Null when no slide is active. The title, process and font-scale lookups all handle null.
    /// </summary>
    private string? CurrentSlideKey =>
        currentSlide >= 0 && currentSlide < activeSlideKeys.Count ? activeSlideKeys[currentSlide] : null;

    // Indeks slajdu w katalogu (slot skali czcionki). Nieznany klucz / null → 0.
    private static int CatalogCount => MetricCatalog.TvSlides.Count;

    private static int CatalogIndexOf(string? key)
    {
        if (key is not null)
        {
            for (var i = 0; i < MetricCatalog.TvSlides.Count; i++)
            {
                if (MetricCatalog.TvSlides[i].Key == key)
                {
                    return i;
                }
            }
        }

        // An unknown or null key shares slot 0 with the first catalog slide, so font changes made
        // with no current slide land on that slide.
        return 0;
    }

    // Skala danych na BIEŻĄCYM slajdzie. Fallback 1.0 dla brakującego lub niepoprawnego slotu.
    private double CurrentDataFontScale
    {
        get
        {
            var i = CatalogIndexOf(CurrentSlideKey);
            return i >= 0 && i < dataFontScales.Length && dataFontScales[i] > 0d ? dataFontScales[i] : 1.0d;
        }
    }

    // Skala tytułu na BIEŻĄCYM slajdzie. Fallback 1.0 dla brakującego lub niepoprawnego slotu.
    private double CurrentTitleFontScale
    {
        get
        {
            var i = CatalogIndexOf(CurrentSlideKey);
            return i >= 0 && i < titleFontScales.Length && titleFontScales[i] > 0d ? titleFontScales[i] : 1.0d;
        }
    }

    // Atrybut `data-tools-open` na <div class="tv-root"> — czy pasek opcji jest widoczny.
    private string ToolsOpenAttr => dateBarVisible ? "true" : "false";

    // Identyfikator tabeli bieżącego slajdu (tv-table-resizing.js) — null dla slajdów bez
    // tabeli o zmiennej szerokości kolumn.
    private bool CurrentSlideHasResizableTable => CurrentSlideTableId is not null;

    /// <summary>
    /// These ids must match the table ids used by the table-resizing script. Picking and packing
    /// variants share one id, so column widths are shared between them.
    /// </summary>
    private string? CurrentSlideTableId => CurrentSlideKey switch
    {
        "tv.calPerfPicking" or "tv.calPerfPacking" => "cal-perf",
        "tv.calBonusPicking" or "tv.calBonusPacking" => "cal-bonus",
        "tv.top10Picking" or "tv.bonusPicking" => "top10-collectors",
        "tv.top10Packing" or "tv.bonusPacking" => "top10-packers",
        "tv.pendingByGroup" => "pending-by-group",
        _ => null
    };

    // Proces zależy od slajdu: slajdy Picking → „collecting", pozostałe → „packing".
    private static string SlideProcessFor(string? key)
        => key == "tv.chartPicking" || key == "tv.calPerfPicking"
            || key == "tv.calBonusPicking" || key == "tv.top10Picking"
            || key == "tv.bonusPicking" ? "collecting" : "packing";

    private static bool SlideIsPackerPackages(string? key)
        => key == "tv.packerPackagesToday" || key == "tv.packerPackagesMonth";

    private static bool SlideIsPackerPoints(string? key)
        => key == "tv.packerPointsToday" || key == "tv.packerPointsMonth";

    private static bool SlideIsCalendarPerf(string? key)
        => key == "tv.calPerfPicking" || key == "tv.calPerfPacking";

    private static bool SlideIsCalendarBonus(string? key)
        => key == "tv.calBonusPicking" || key == "tv.calBonusPacking";

    private static bool SlideIsTopList(string? key)
        => key == "tv.top10Picking" || key == "tv.top10Packing";

    private static bool SlideIsBonusList(string? key)
        => key == "tv.bonusPicking" || key == "tv.bonusPacking";

    private static bool SlideIsKurierzy(string? key)
        => key == "tv.kurierzy";

    private static bool SlideIsPendingByGroup(string? key)
        => key == "tv.pendingByGroup";

    // Tytuł slajdu wyświetlany w nagłówku.
    private static string SlideTitle(string? key) => key switch
    {
        "tv.packerPackagesToday" => "📦 PACZKI / PAKOWACZ — DZIŚ",
        "tv.packerPackagesMonth" => "📦 PACZKI / PAKOWACZ — TEN MIESIĄC",
        "tv.packerPointsToday" => "⭐ PUNKTY / PAKOWACZ — DZIŚ",
        "tv.packerPointsMonth" => "⭐ PUNKTY / PAKOWACZ — TEN MIESIĄC",
        "tv.chartPicking" => "📊 WYKRES — PICKING",
        "tv.chartPacking" => "📊 WYKRES — PACKING",
        "tv.calPerfPicking" => "📅 KALENDARZ WYDAJNOŚCI — PICKING",
        "tv.calBonusPicking" => "💰 KALENDARZ DODATKÓW — PICKING",
        "tv.calPerfPacking" => "📅 KALENDARZ WYDAJNOŚCI — PACKING",
        "tv.calBonusPacking" => "💰 KALENDARZ DODATKÓW — PACKING",
        "tv.top10Picking" => "🥇 TOP 10 ZBIERACZY DZIŚ (zam./h)",
        "tv.top10Packing" => "🥇 TOP 10 PAKOWACZY DZIŚ (zam./h)",
        "tv.bonusPicking" => "💰 TOP 10 ZBIERACZY DZIŚ — DODATEK",
        "tv.bonusPacking" => "💰 TOP 10 PAKOWACZY DZIŚ — DODATEK",
        "tv.kurierzy" => "🚚 KURIERZY — DZIŚ",
        "tv.pendingByGroup" => "📦 DO ZEBRANIA WG GRUP",
        _ => ""
    };

    private string SlideTitleAt(int idx)
        => idx < 0 || idx >= activeSlideKeys.Count ? "" : SlideTitle(activeSlideKeys[idx]);

    // Dane — gotowe DTO dla komponentów — buduje się raz w RefreshData (nie w każdą klas/tick).
    private List<TvWorkerData> sortedWorkers = new();
    private Dictionary<(long userId, DateTime date), UserDailyKpi> _kpiLookup = new();
    private List<long> calUserIds = new();
    private List<DateTime> weekDates = new();

    private List<TvTopRow> topCollectorsToday = new();
    private List<TvTopRow> topPackersToday = new();
    private List<TvBonusRow> topBonusCollectorsToday = new();
    private List<TvBonusRow> topBonusPackersToday = new();
    private List<TvCountRow> packerPackagesToday = new();
    private List<TvCountRow> packerPackagesMonth = new();
    private List<TvValueRow> packerPointsToday = new();
    private List<TvValueRow> packerPointsMonth = new();

    // Normą jest wyłącznie wartość ustawiona przez użytkownika — nie wyliczamy jej
    // z bieżących pracowników (callUserIds), bo wtedy im więcej osób pracuje, tym
    // niżej ustawi się "norma" i fałszywie pokaże, że wszyscy pracują poniżej normy.
    private decimal NormaForProcess => activeProcess == "collecting"
        ? settings?.NormaPickingZamH ?? 0m
        : settings?.NormaPackingZamH ?? 0m;

    // Lista KPI zależna od aktywnego procesu — używana przez kalendarz i aggSummary.
    private List<UserDailyKpi> ActiveKpis => weekKpiData is null
        ? new()
        : activeProcess == "collecting" ? weekKpiData.CollectorKpis : weekKpiData.PackerKpis;

    private void SetProcess(string process)
    {
        activeProcess = process;
        RebuildDerivedState();
    }

    public void Dispose()
    {
        refreshTimer?.Dispose();
        clockTimer?.Dispose();
        slideTimer?.Dispose();
    }

    protected override async Task OnInitializedAsync()
    {
        settings = await DbContext.AppSettings.AsNoTracking().FirstOrDefaultAsync();
        rateHistory = await RateHistoryService.GetHistoryAsync();
        await RefreshData();

        refreshTimer = new Timer(async _ =>
        {
            // Skips a tick while the previous refresh is still running, so slow queries cannot
            // pile up callbacks. The flag is cleared in finally even when the refresh throws.
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                await InvokeAsync(async () =>
                {
                    // DbContext must not run two queries at once, so the settings reload holds the
                    // same gate as RefreshData. The gate is released before RefreshData is called.
                    // SemaphoreSlim(1,1) is not reentrant, so calling RefreshData while holding it
                    // would wait on itself forever.
                    await _dbGate.WaitAsync();
                    try
                    {
                        // Re-pobierz ustawienia ORAZ dane w każdym cyklu 60 s: użytkownik mógł
                        // zmienić toggle (np. ShowNormsAndBonuses) już po wejściu w tryb TV —
                        // samo ponowne RefreshData bez ustawień nie wykryłoby zmiany.
                        settings = await DbContext.AppSettings.AsNoTracking().FirstOrDefaultAsync();
                        rateHistory = await RateHistoryService.GetHistoryAsync();
                    }
                    finally { _dbGate.Release(); }
                    await RefreshData();
                    StateHasChanged();
                });
            }
            catch
            {
                // odczyt nieudany → kolejna próba w następnym cyklu
            }
            finally { _refreshing = false; }
        }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

        // The clock first updates 60 s after load and then once a minute, so the shown time can
        // lag by up to a minute.
        clockTimer = new Timer(async _ =>
        {
            currentTime = DateTime.Now;
            await InvokeAsync(StateHasChanged);
        }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

        // While paused, the timer keeps firing and just returns. Resuming restarts it with a full
        // interval.
        slideTimer = new Timer(async _ =>
        {
            if (slidesPaused)
            {
                return;
            }
            await GoToSlide(currentSlide + 1);
        }, null, TimeSpan.FromSeconds(slideDurationSeconds), TimeSpan.FromSeconds(slideDurationSeconds));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The extra flag guarantees localStorage is read once, even if firstRender is seen again.
        if (firstRender && !_themeLoaded)
        {
            _themeLoaded = true;
            var changed = false;
            // Tracked separately from the visual changes because a restored date range also needs
            // a data reload.
            var calendarChanged = false;

            try
            {
                var savedTheme = await JS.InvokeAsync<string?>("localStorage.getItem", "tv-theme");
                if (savedTheme == "light" || savedTheme == "dark")
                {
                    theme = savedTheme;
                    changed = true;
                }

                // Współczynniki czcionki danych — jeden na slajd katalogu, zapisane jako
                // liczby rozdzielone przecinkami.
                var savedDataScales = await JS.InvokeAsync<string?>("localStorage.getItem", "tv-data-scales");
                if (!string.IsNullOrEmpty(savedDataScales))
                {
                    var parts = savedDataScales.Split(',');
                    // Parsing stops at the shorter of the stored list and the array. Extra stored
                    // values are ignored, and missing ones keep 1.0. An out-of-range or unparsable
                    // entry is skipped on its own without affecting the others.
                    for (var i = 0; i < parts.Length && i < dataFontScales.Length; i++)
                    {
                        if (double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var scale)
                            && scale >= DataFontMin && scale <= DataFontMax)
                        {
                            dataFontScales[i] = scale;
                            changed = true;
                        }
                    }
                }

                // Współczynniki rozmiaru tytułu — ten sam format co dla czcionki danych.
                var savedTitleScales = await JS.InvokeAsync<string?>("localStorage.getItem", "tv-title-scales");
                if (!string.IsNullOrEmpty(savedTitleScales))
                {
                    var parts = savedTitleScales.Split(',');
                    for (var i = 0; i < parts.Length && i < titleFontScales.Length; i++)
                    {
                        if (double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var scale)
                            && scale >= DataFontMin && scale <= DataFontMax)
                        {
                            titleFontScales[i] = scale;
                            changed = true;
                        }
                    }
                }

                var savedDuration = await JS.InvokeAsync<string?>("localStorage.getItem", "tv-slide-duration");
                if (!string.IsNullOrEmpty(savedDuration) &&
                    int.TryParse(savedDuration, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var duration) &&
                    duration >= SlideDurationMin && duration <= SlideDurationMax)
                {
                    slideDurationSeconds = duration;
                    // The slide timer was created with the default duration. The restored duration
                    // takes effect only through this restart.
                    RestartSlideTimer();
                    changed = true;
                }

                var savedCalQuick = await JS.InvokeAsync<string?>("localStorage.getItem", "tv-cal-quick");
                if (!string.IsNullOrEmpty(savedCalQuick))
                {
                    // "week" needs no branch because the field initializers already set this
                    // week's range.
                    if (savedCalQuick == "today")
                    {
                        tvCalStartDate = tvCalEndDate = tvPendingStartDate = tvPendingEndDate = DateTime.Today;
                        tvQuickDate = "today";
                        calendarChanged = true;
                    }
                    else if (savedCalQuick == "prevweek")
                    {
                        var mondayBefore = GetMondayOfCurrentWeek();
                        // Previous week is Monday−7 through Monday−1 (Sunday), the same range
                        // TvSetPrevWeek builds.
                        tvCalStartDate = tvPendingStartDate = mondayBefore.AddDays(-7);
                        tvCalEndDate = tvPendingEndDate = mondayBefore.AddDays(-1);
                        tvQuickDate = "prevweek";
                        calendarChanged = true;
                    }
                    else if (savedCalQuick == "custom")
                    {
                        var savedStart = await JS.InvokeAsync<string?>("localStorage.getItem", "tv-cal-start");
                        var savedEnd = await JS.InvokeAsync<string?>("localStorage.getItem", "tv-cal-end");
                        if (DateTime.TryParseExact(savedStart, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var s) &&
                            DateTime.TryParseExact(savedEnd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var e))
                        {
                            // A stored end before the start collapses to a one-day range rather
                            // than an empty one.
                            if (e < s) e = s;
                            tvCalStartDate = tvPendingStartDate = s;
                            tvCalEndDate = tvPendingEndDate = e;
                            tvQuickDate = null;
                            calendarChanged = true;
                        }
                    }
                }
            }
            catch
            {
                // local storage nieosiągalny → swobodnie kontynuuj dalej jak dotąd
            }

            // OnInitializedAsync already loaded data for the default range. A restored range needs
            // a second load.
            if (calendarChanged)
            {
                await RefreshData();
            }

            if (changed || calendarChanged)
            {
                StateHasChanged();
            }
        }

        // Powtarzane przy KAŻDYM renderze (nie tylko firstRender): tabele slajdu są
        // tworzone na nowo przy zmianie slajdu lub danych.
        try
        {
            // Runs after every render because slide tables are recreated when the slide or data
            // changes. JS failures, for example during prerender, are ignored.
            await JS.InvokeVoidAsync("initTvResizableTables");
        }
        catch
        {
            // JS nieosiągalny (np. prerender) → swobodnie kontynuuj
        }
    }

    private async Task ToggleTheme()
    {
        theme = theme == "dark" ? "light" : "dark";
        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", "tv-theme", theme);
        }
        catch
        {
            // local storage nieosiągalny → swobodnie kontynuuj, motyw pozostaje sesyjnym ustawieniem
        }
    }

    // Persystencja rozmiarów czcionki danych per ekran (slajd) w localStorage (klucz „tv-data-scales").
    private async Task PersistDataFontScalesAsync()
    {
        // Invariant "0.##" gives values such as "1.2,1,0.9". The comma separator relies on the
        // invariant decimal point, which the loader also parses with.
        var serialized = string.Join(",", dataFontScales.Select(s => s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", "tv-data-scales", serialized);
        }
        catch
        {
            // local storage nieosiągalny → swobodnie kontynuuj, skala pozostaje sesyjnie per slajd
        }
    }

    private async Task SetCurrentDataFontScale(double newScale)
    {
        // Rounding to one decimal before clamping stops drift from repeated 0.1 steps. For
        // example, 1.1 + 0.1 is 1.2000000000000002 in double. The stored value stays 1.2, so the
        // "0.##" serialization round-trips exactly.
        var clamped = Math.Clamp(Math.Round(newScale, 1), DataFontMin, DataFontMax);
        var idx = CatalogIndexOf(CurrentSlideKey);
        if (idx >= 0 && idx < dataFontScales.Length)
        {
            dataFontScales[idx] = clamped;
            await PersistDataFontScalesAsync();
        }
    }

    private Task IncreaseDataFont() => SetCurrentDataFontScale(CurrentDataFontScale + DataFontStep);
    private Task DecreaseDataFont() => SetCurrentDataFontScale(CurrentDataFontScale - DataFontStep);
    private Task ResetDataFont() => SetCurrentDataFontScale(1.0d);

    // «Wszystkie» — stosuje bieżący rozmiar czcionki danych do każdego slajdu i od razu go persystuje.
    private async Task ApplyDataFontToAll()
    {
        // Read once before the loop, since CurrentDataFontScale reads from the array being
        // overwritten.
        var current = CurrentDataFontScale;
        for (var i = 0; i < dataFontScales.Length; i++)
        {
            dataFontScales[i] = current;
        }

        await PersistDataFontScalesAsync();
    }

    // Persystencja rozmiarów tytułu per slajd w localStorage (klucz „tv-title-scales").
    private async Task PersistTitleFontScalesAsync()
    {
        var serialized = string.Join(",", titleFontScales.Select(s => s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", "tv-title-scales", serialized);
        }
        catch
        {
            // local storage nieosiągalny → swobodnie kontynuuj, skala pozostaje sesyjnie per slajd
        }
    }

    private async Task SetCurrentTitleFontScale(double newScale)
    {
        var clamped = Math.Clamp(Math.Round(newScale, 1), DataFontMin, DataFontMax);
        var idx = CatalogIndexOf(CurrentSlideKey);
        if (idx >= 0 && idx < titleFontScales.Length)
        {
            titleFontScales[idx] = clamped;
            await PersistTitleFontScalesAsync();
        }
    }

    private Task IncreaseTitleFont() => SetCurrentTitleFontScale(CurrentTitleFontScale + DataFontStep);
    private Task DecreaseTitleFont() => SetCurrentTitleFontScale(CurrentTitleFontScale - DataFontStep);
    private Task ResetTitleFont() => SetCurrentTitleFontScale(1.0d);

    // «Wszystkie» — stosuje bieżący rozmiar tytułu do każdego slajdu i od razu go persystuje.
    private async Task ApplyTitleFontToAll()
    {
        // Read once before the loop for the same reason as the data scale.
        var current = CurrentTitleFontScale;
        for (var i = 0; i < titleFontScales.Length; i++)
        {
            titleFontScales[i] = current;
        }

        await PersistTitleFontScalesAsync();
    }

    // Przywraca domyślne szerokości kolumn tabeli bieżącego slajdu.
    private async Task ResetColumnWidthsAsync()
    {
        // Slides without a resizable table make this a no-op.
        var tableId = CurrentSlideTableId;
        if (tableId is null)
        {
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("tvResetColumnWidths", tableId);
        }
        catch
        {
            // JS nieosiągalny (np. prerender) → swobodnie kontynuuj
        }
    }

    /// <summary>
    /// Typed dates only change the pending range. Nothing reloads until TvApplyAndRefresh. An
    /// unparsable value keeps the previous date.
    /// </summary>
    private void TvOnStartDateChanged(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var d))
        {
            tvPendingStartDate = d;
            tvQuickDate = null;
        }
    }

    private void TvOnEndDateChanged(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var d))
        {
            tvPendingEndDate = d;
            tvQuickDate = null;
        }
    }

    private async Task TvApplyAndRefresh()
    {
        // An end before the start becomes a one-day range.
        if (tvPendingEndDate < tvPendingStartDate) tvPendingEndDate = tvPendingStartDate;
        tvCalStartDate = tvPendingStartDate;
        tvCalEndDate = tvPendingEndDate;
        await RefreshData();
        await PersistCalendarRangeAsync();
    }

    private async Task TvSetToday()
    {
        tvCalStartDate = tvCalEndDate = tvPendingStartDate = tvPendingEndDate = DateTime.Today;
        tvQuickDate = "today";
        await RefreshData();
        await PersistCalendarRangeAsync();
    }

    private async Task TvSetThisWeek()
    {
        tvCalStartDate = tvPendingStartDate = GetMondayOfCurrentWeek();
        tvCalEndDate = tvPendingEndDate = DateTime.Today;
        tvQuickDate = "week";
        await RefreshData();
        await PersistCalendarRangeAsync();
    }

    private async Task TvSetPrevWeek()
    {
        var mondayBefore = GetMondayOfCurrentWeek().AddDays(-7);
        tvCalStartDate = tvPendingStartDate = mondayBefore;
        tvCalEndDate = tvPendingEndDate = mondayBefore.AddDays(6);
        tvQuickDate = "prevweek";
        await RefreshData();
        await PersistCalendarRangeAsync();
    }

    private static DateTime GetMondayOfCurrentWeek()
    {
        var today = DateTime.Today;
        // Days back to Monday. DayOfWeek puts Sunday at 0, so Sunday gives (0+6)%7 = 6, Monday
        // gives 0 and Saturday gives 5.
        var daysToMonday = ((int)today.DayOfWeek + 6) % 7;
        return today.AddDays(-daysToMonday);
    }

    private async Task RefreshData()
    {
        if (settings is null) return;

        // Serializes DbContext use between the 60 s timer refresh and the date-bar buttons. Both
        // call this method.
        await _dbGate.WaitAsync();
        try
        {
        normsOn = settings.ShowNormsAndBonuses;
        workloadOn = settings.PackerWorkloadEnabled;
        groupsOn = settings.ProductGroupsEnabled;
        // A null override list means nothing was switched off by hand.
        slideOverrides = settings.TvSlideOverrides ?? new List<string>();

        RebuildActiveSlides();
        // Lista slajdów mogła się zmienić po zmianie ustawień — proces wynika z bieżącego slajdu.
        activeProcess = SlideProcessFor(CurrentSlideKey);

        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // Paczki i punkty pakowaczy — dziś oraz od początku miesiąca.
        var packToday = await StatsService.GetPackerPerformance(today, today);
        var packMonth = await StatsService.GetPackerPerformance(monthStart, today);
        // Packers with zero packages or zero points are left out of their charts.
        packerPackagesToday = packToday.Where(p => p.OrderCount > 0).OrderByDescending(p => p.OrderCount).Select(p => new TvCountRow(p.PackerName, p.OrderCount)).ToList();
        packerPackagesMonth = packMonth.Where(p => p.OrderCount > 0).OrderByDescending(p => p.OrderCount).Select(p => new TvCountRow(p.PackerName, p.OrderCount)).ToList();
        packerPointsToday = packToday.Where(p => p.TotalWeight > 0).OrderByDescending(p => p.TotalWeight).Select(p => new TvValueRow(p.PackerName, (double)p.TotalWeight)).ToList();
        packerPointsMonth = packMonth.Where(p => p.TotalWeight > 0).OrderByDescending(p => p.TotalWeight).Select(p => new TvValueRow(p.PackerName, (double)p.TotalWeight)).ToList();

        // Slajd „Kurierzy” — odczytywany zawsze, niezależnie od norm i grup.
        try
        {
            // Row count for the courier slide is kept in 0–50: 80 becomes 50, −3 becomes 0, and a
            // missing value uses 25.
            var orderRows = Math.Clamp(settings?.TvCourierOrderRows ?? 25, 0, 50);
            courierSummary = await CourierSvc.GetSummaryAsync(DateTime.Now, orderRows);
        }
        catch
        {
            // A failed courier read clears the slide's data instead of keeping a stale summary.
            courierSummary = null;
        }

        // Slajd „DO ZEBRANIA WG GRUP” — tylko przy włączonych grupach produktów, w zakresie dat kalendarzy.
        if (groupsOn)
        {
            // The stored int is cast directly to GroupingMode.
            var gripMode = (GroupingMode)settings.ProductGroupingMode;
            try { groupPending = await ProductStatsSvc.GetPendingByGroupAsync(tvCalStartDate, tvCalEndDate, gripMode); }
            catch { groupPending = null; }
        }
        else
        {
            groupPending = null;
        }

        // Picking/packing KPI data is read only when norms and bonuses are on. Otherwise it is
        // cleared so the charts and tables empty on the next cycle.
        if (settings.ShowNormsAndBonuses)
        {
            var allMappings = await DbContext.UserMappings.AsNoTracking().ToListAsync();
            var bonusUserIds = allMappings.Where(u => u.IncludeInBonusProgram).Select(u => u.UserId).ToHashSet();

            // Zakres kalendarzy: tvCalStartDate…tvCalEndDate.
            var rangeStart = tvCalStartDate;
            // Inclusive day list: Monday to Sunday gives 7 dates, and start equal to end gives 1.
            // The callers keep end ≥ start. A larger negative span would pass a negative count to
            // Enumerable.Range, which throws.
            weekDates = Enumerable.Range(0, (tvCalEndDate - rangeStart).Days + 1).Select(i => rangeStart.AddDays(i)).ToList();
            weekKpiData = await StatsService.GetDailyKpiWithHistoryAsync(rangeStart, tvCalEndDate, rateHistory, settings, bonusUserIds);

            // Metryki dzisiejsze — jeden odczyt dla wykresów, TOP 10 i slajdów dodatków.
            todayKpiData = await StatsService.GetDailyKpiWithHistoryAsync(today, today, rateHistory, settings, bonusUserIds);

            // TOP 10 zbieraczy / pakowaczy dziś wg liczby zamówień (malejąco).
            topCollectorsToday = (todayKpiData?.CollectorKpis ?? [])
                .Where(k => k.OrderCount > 0)
                .OrderByDescending(k => k.OrderCount)
                .Take(10)
                .Select((k, i) => new TvTopRow(i + 1, k.UserName, k.OrderCount, k.ZamH, k.NormMet))
                .ToList();
            topPackersToday = (todayKpiData?.PackerKpis ?? [])
                .Where(k => k.OrderCount > 0)
                .OrderByDescending(k => k.OrderCount)
                .Take(10)
                .Select((k, i) => new TvTopRow(i + 1, k.UserName, k.OrderCount, k.ZamH, k.NormMet))
                .ToList();

            // TOP 10 zbieraczy / pakowaczy wg dodatku (malejąco); osoby bez dodatku są pomijane.
            topBonusCollectorsToday = (todayKpiData?.CollectorKpis ?? [])
                .Where(k => k.BonusPln > 0)
                .OrderByDescending(k => k.BonusPln)
                .Take(10)
                .Select((k, i) => new TvBonusRow(i + 1, k.UserName, k.OrderCount, k.BonusPln))
                .ToList();
            topBonusPackersToday = (todayKpiData?.PackerKpis ?? [])
                .Where(k => k.BonusPln > 0)
                .OrderByDescending(k => k.BonusPln)
                .Take(10)
                .Select((k, i) => new TvBonusRow(i + 1, k.UserName, k.OrderCount, k.BonusPln))
                .ToList();
        }
        else
        {
            // Wyłączono po wejściu — wyczyść pamięć podręczną odpowiadającą TV slice.
            weekKpiData = null;
            todayKpiData = null;
            weekDates = new();
            topCollectorsToday = new();
            topPackersToday = new();
            topBonusCollectorsToday = new();
            topBonusPackersToday = new();
        }

        RebuildDerivedState();
        }
        finally { _dbGate.Release(); }
    }

    // ── Derived state ──

    // Pracownik na wykresie wydajności i w stopce („NAJLEPSZY DZIŚ”).
    private record TvWorkerData(string UserName, double ZamH);

    // Wiersze wykresów pakowaczy: liczba paczek i punkty.
    private record TvCountRow(string UserName, int Count);
    private record TvValueRow(string UserName, double Value);

    // Wiersze tabel TOP 10 (wydajność i dodatek).
    private record TvTopRow(int Rank, string UserName, int OrderCount, double ZamH, bool NormMet);
    private record TvBonusRow(int Rank, string UserName, int OrderCount, decimal BonusPln);

    private async Task GoToSlide(int slide)
    {
        if (activeSlideKeys.Count == 0)
        {
            currentSlide = 0;
            return;
        }

        // Wraps any index into 0…SlideCount−1, including negatives. With 5 slides, −1 becomes 4
        // and 5 becomes 0. The plain % operator would leave −1 negative.
        currentSlide = ((slide % SlideCount) + SlideCount) % SlideCount;
        // Proces zależy od wybranego slajdu (Picking/Packing).
        activeProcess = SlideProcessFor(CurrentSlideKey);
        // Manual and automatic slide changes both get a full interval before the next switch.
        RestartSlideTimer();
        RebuildDerivedState();
        // InvokeAsync is needed because this runs from the slide timer callback as well as from UI
        // events.
        await InvokeAsync(StateHasChanged);
    }

    // Restartuje licznik auto-przejścia zgodnie z aktualnym slideDurationSeconds dla wszystkie
    // ekrany.
    private void RestartSlideTimer()
    {
        var interval = TimeSpan.FromSeconds(slideDurationSeconds);
        slideTimer?.Change(interval, interval);
    }

    private void RebuildDerivedState()
    {
        var kpis = ActiveKpis;
        // ToDictionary throws on a duplicate key. ActiveKpis must hold at most one row per
        // (UserId, Date).
        _kpiLookup = kpis.ToDictionary(k => (k.UserId, k.Date));
        // Ranking: pracownik o najwyższej średniej zam./h (ważona czasem) — NIE OrderByDescending liczby zamówień.
        calUserIds = kpis
            .GroupBy(k => k.UserId)
            .OrderByDescending(g =>
            {
                var hours = g.Sum(k => k.ActualTimeHours);
                // Time-weighted rate: total orders / total hours, not the mean of daily rates. 40
                // orders in 5 h plus 20 in 5 h gives 6/h, while the mean of 8 and 4 would also be
                // 6 only by chance. Users with zero hours rank at 0.
                return hours > 0 ? g.Sum(k => k.OrderCount) / hours : 0d;
            })
            .Select(g => g.Key)
            .ToList();

        // Dzisiejsi pracownicy aktywnego procesu, malejąco wg zam./h — do wykresu i stopki.
        var todayKpis = activeProcess == "collecting"
            ? todayKpiData?.CollectorKpis ?? new()
            : todayKpiData?.PackerKpis ?? new();
        sortedWorkers = todayKpis
            .Where(k => k.OrderCount > 0)
            .OrderByDescending(k => k.ZamH)
            .Select(k => new TvWorkerData(k.UserName, k.ZamH))
            .ToList();
    }

    // Metody pomocnicze kalendarza — używają słownika lookup zamiast przeszukiwania ActiveKpis.
    private UserDailyKpi? GetCalKpi(long userId, DateTime date)
        => _kpiLookup.TryGetValue((userId, date), out var k) ? k : null;

    /// <summary>
    /// Falls back to "User {id}" when the user has no KPI row in the active process.
    /// </summary>
    private string GetCalUserName(long userId)
        => (ActiveKpis.FirstOrDefault(k => k.UserId == userId))?.UserName ?? $"User {userId}";

    private IEnumerable<UserDailyKpi> GetAllCalKpis(long userId)
        => ActiveKpis.Where(k => k.UserId == userId);

    private string GetWydCellClass(UserDailyKpi? kpi)
    {
        // Days without orders look empty. With no norm set (≤ 0), worked days stay neutral instead
        // of being judged against zero.
        if (kpi is null || kpi.OrderCount == 0) return "tv-cal-cell-empty";
        if (NormaForProcess <= 0) return "tv-cal-cell-neutral";
        return kpi.NormMet ? "tv-cal-cell-green" : "tv-cal-cell-red";
    }

    // Kalendarz dodatków.
    private string GetPremCellClass(UserDailyKpi? kpi)
    {
        if (kpi is null || kpi.OrderCount == 0) return "tv-cal-cell-empty";
        // A worked day without a bonus is neutral, not red.
        return kpi.BonusPln > 0 ? "tv-cal-cell-green" : "tv-cal-cell-neutral";
    }

    /// <summary>
    /// Smallest step strictly above max: 13 gives 20, and 20 gives 40. Above the table the value is
    /// rounded up to a multiple of 40, so 450 gives 480. A non-positive max gives 20.
    /// </summary>
    private double CalcScaleMax(double max)
    {
        if (max <= 0) return 20;
        double[] steps = { 4, 8, 12, 20, 40, 60, 80, 100, 120, 160, 200, 240, 300, 400 };
        foreach (var step in steps) if (step > max) return step;
        return Math.Ceiling(max / 40) * 40;
    }

    /// <summary>
    /// Five evenly spaced gridline values: a scale of 20 gives 0, 5, 10, 15, 20.
    /// </summary>
    private List<double> CalcYValues(double scaleMax)
    {
        var values = new List<double>();
        for (var i = 0; i <= 4; i++)
            values.Add(scaleMax * i / 4);
        return values;
    }

    /// <summary>
    /// Fractional values keep one decimal, and whole values print without a decimal point: 12.34
    /// becomes "12.3" and 12.0 becomes "12".
    /// </summary>
    private static string FormatPoints(double v)
        => v % 1 != 0 ? v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : ((long)v).ToString();

    private string TruncateName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var trimmed = name.Trim();
        // Names longer than 22 characters are cut, not ellipsized. Blank or null names become
        // empty.
        return trimmed.Length <= 22 ? trimmed : trimmed[..22];
    }

    private string DayAbbrevPl(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "Pon",
        DayOfWeek.Tuesday => "Wt",
        DayOfWeek.Wednesday => "Sr",
        DayOfWeek.Thursday => "Czw",
        DayOfWeek.Friday => "Pt",
        DayOfWeek.Saturday => "Sob",
        DayOfWeek.Sunday => "Nd",
        _ => ""
    };

    private string GetDayNamePl(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "PONIEDZIALEK",
        DayOfWeek.Tuesday => "WTOREK",
        DayOfWeek.Wednesday => "SRODA",
        DayOfWeek.Thursday => "CZWARTEK",
        DayOfWeek.Friday => "PIATEK",
        DayOfWeek.Saturday => "SOBOTA",
        DayOfWeek.Sunday => "NIEDZIELA",
        _ => ""
    };
}

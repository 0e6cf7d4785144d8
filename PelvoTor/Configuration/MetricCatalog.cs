/*
 * Defines the fixed catalog of toggleable UI elements: metric definitions grouped by screen, and
 * TV slide definitions with feature-requirement and default flags. Both lists are static read-only
 * arrays built once, when the class is first used. TvSlideEffectiveVisible decides whether a slide
 * is visible in three steps: it applies the feature gates, takes the default from
 * TvSlideDefaultOn, and flips that default when the slide's key is in the override set.
 */
namespace PelvoTor.Configuration;

/// <summary>
/// Catalog of toggleable UI metrics, shared by the admin settings UI and the
/// page visibility check.
///
/// Adding a new metric is one line in one group:
///   new MetricDef("dash.kpi.x", "Etykieta")
/// </summary>
public sealed record MetricDef(string Key, string Label);

/// <summary>
/// One screen's heading paired with the metrics that can be toggled on it; Screen is the display
/// name, such as Statystyki.
/// </summary>
public sealed record MetricGroup(string Screen, IReadOnlyList<MetricDef> Metrics);

public static class MetricCatalog
{
    /// <summary>
    /// Metric keys are prefixed by their screen (home., dash., analytics.) and labels are Polish
    /// display text; a new metric is one more MetricDef in the matching group.
    /// </summary>
    public static readonly IReadOnlyList<MetricGroup> Groups = new[]
    {
        new MetricGroup("Statystyki", new[]
        {
            new MetricDef("home.kpi.collectedOrders", "KPI: Zebrane zamówienia"),
            new MetricDef("home.kpi.avgCollectingTime", "KPI: Śr. czas zbierania"),
            new MetricDef("home.kpi.packedOrders", "KPI: Spakowane zamówienia"),
            new MetricDef("home.kpi.avgPackingTime", "KPI: Śr. czas pakowania"),
            new MetricDef("home.kpi.totalWeight", "KPI: Łączna ilość punktów / waga"),
            new MetricDef("home.kpi.avgWeightPerOrder", "KPI: Śr. ilość pkt / zamówienie"),
            new MetricDef("home.collecting", "Sekcja „Zbieranie” (wykres, zakładka, kolumny)"),
        }),
        new MetricGroup("Dashboard", new[]
        {
            new MetricDef("dash.kpi.collectedToday", "KPI: Zebrane dzisiaj"),
            new MetricDef("dash.kpi.packedToday", "KPI: Spakowane dzisiaj"),
            new MetricDef("dash.kpi.avgCollectingTime", "KPI: Śr. czas zbierania"),
            new MetricDef("dash.kpi.avgPackingTime", "KPI: Śr. czas pakowania"),
            new MetricDef("dash.kpi.linesCollected", "KPI: Pozycji zebranych"),
            new MetricDef("dash.kpi.itemsCollected", "KPI: Produktów zebranych"),
            new MetricDef("dash.kpi.weight", "KPI: Łączna ilość punktów / waga"),
            new MetricDef("dash.kpi.avgWeightPerOrder", "KPI: Śr. ilość pkt / zamówienie"),
            new MetricDef("dash.chart.collecting", "Wykres: Top 10 zbieraczy"),
        }),
        new MetricGroup("Analityka", new[]
        {
            new MetricDef("analytics.collectors", "Tabela: Wydajność zbieraczy"),
            new MetricDef("analytics.collectingTrend", "Wykres: Trend śr. czasu zbierania"),
            new MetricDef("analytics.collectorHourly", "Tabela: Rozkład godzinowy zbieraczy"),
        }),
    };

    /// <summary>
    /// Each entry passes a key, a label and four flags, which the methods below read as DefaultOn,
    /// RequiresWorkload, RequiresNorms and RequiresGroups.
    /// </summary>
    public static readonly IReadOnlyList<TvSlideDef> TvSlides = new[]
    {
        new TvSlideDef("tv.chartPicking",      "Wykres — zbieranie (zam./h)",            true,  false, false, true),
        new TvSlideDef("tv.chartPacking",      "Wykres — pakowanie (zam./h)",            true,  false, false, true),
        new TvSlideDef("tv.calPerfPicking",    "Kalendarz wydajności — zbieranie",       true,  false, false, true),
        new TvSlideDef("tv.calBonusPicking",   "Kalendarz dodatków — zbieranie",         true,  false, false, true),
        new TvSlideDef("tv.calPerfPacking",    "Kalendarz wydajności — pakowanie",       true,  false, false, true),
        new TvSlideDef("tv.calBonusPacking",   "Kalendarz dodatków — pakowanie",         true,  false, false, true),
        new TvSlideDef("tv.top10Picking",      "TOP 10 zbieraczy dziś (zam./h)",         true,  false, false, true),
        new TvSlideDef("tv.top10Packing",      "TOP 10 pakowaczy dziś (zam./h)",         true,  false, false, true),
        new TvSlideDef("tv.bonusPicking",      "TOP 10 zbieraczy dziś — dodatek",        true,  false, false, true),
        new TvSlideDef("tv.bonusPacking",      "TOP 10 pakowaczy dziś — dodatek",        true,  false, false, true),
        new TvSlideDef("tv.kurierzy",          "Kurierzy — dziś",                        false, false, false, true),
        new TvSlideDef("tv.packerPackagesToday", "Paczki / pakowacz — dziś",              false, true,  false, true),
        new TvSlideDef("tv.packerPackagesMonth", "Paczki / pakowacz — ten miesiąc",        false, true,  false, true),
        new TvSlideDef("tv.packerPointsToday",   "Punkty / pakowacz — dziś",               false, true,  false, true),
        new TvSlideDef("tv.packerPointsMonth",   "Punkty / pakowacz — ten miesiąc",         false, true,  false, true),
        new TvSlideDef("tv.pendingByGroup",    "Do zebrania wg grup",                     false, false, true,  false),
    };

    /// <summary>Default visibility of a slide: workload slides follow the workload
    /// toggle, all others their own default.</summary>
    public static bool TvSlideDefaultOn(TvSlideDef s, bool workloadOn)
        => s.RequiresWorkload ? workloadOn : s.DefaultOn;

    /// <summary>Slides whose required feature is off are never visible; otherwise a
    /// key listed in <paramref name="overrideKeys"/> flips the default.</summary>
    public static bool TvSlideEffectiveVisible(TvSlideDef s, bool normsOn, bool workloadOn, bool groupsOn, IReadOnlyCollection<string>? overrideKeys)
    {
        // Feature gates run before overrides, so no override key can show a slide whose norms or
        // groups feature is disabled.
        if (s.RequiresNorms && !normsOn) return false;
        if (s.RequiresGroups && !groupsOn) return false;
        // Workload slides ignore their own DefaultOn and follow workloadOn, so turning workload on
        // shows them unless they are overridden.
        var defaultOn = TvSlideDefaultOn(s, workloadOn);
        // Overrides store deviations from the default, not fixed states. With workloadOn true, a
        // workload slide defaults on and its key in overrideKeys turns it off. If workloadOn later
        // becomes false, the same key turns it on. A null set means every slide shows its default.
        return overrideKeys is not null && overrideKeys.Contains(s.Key) ? !defaultOn : defaultOn;
    }
}

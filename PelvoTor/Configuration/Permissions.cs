/*
 * Collects the string constants for page permissions and role names, plus an ordered list of key
 * and label pairs for those pages. It also declares the record that describes TV-mode slides.
 */
namespace PelvoTor.Configuration;

/// <summary>
/// RequiresNorms must always be given. RequiresWorkload and RequiresGroups default to false, and
/// DefaultOn defaults to true.
/// </summary>
public sealed record TvSlideDef(string Key, string Label, bool RequiresNorms, bool RequiresWorkload = false, bool RequiresGroups = false, bool DefaultOn = true);

public static class Permissions
{
    /// <summary>
    /// This is the claim type name; the page constants below are the string values paired with it.
    /// </summary>
    public const string ClaimType = "permission";

    public const string Home = "home";
    public const string Analytics = "analytics";
    public const string Anomalies = "anomalies";
    public const string LiveDashboard = "live-dashboard";
    public const string KpiCalendar = "kpi";
    public const string TvMode = "tv";
    public const string StatusTracking = "status-tracking";
    public const string Notes = "notes";
    public const string ProductStats = "product-stats";
    public const string ProductCatalog = "product-catalog";
    public const string HourlyHeatmap = "hourly-heatmap";
    public const string Kurierzy = "kurierzy";
    public const string UserMapping = "user-mapping";
    public const string Settings = "settings";
    public const string Help = "help";

    /// <summary>
    /// These strings match the roles that LoginDisplay tests with IsInRole, so renaming one changes
    /// which badge appears.
    /// </summary>
    public const string AdminRole = "Admin";
    public const string SuperAdminRole = "SuperAdmin";

    /// <summary>
    /// The array lists all 15 page constants once each, in display order, with Polish labels.
    /// </summary>
    public static readonly (string Key, string Label)[] AllPages = new[]
    {
        (Home, "Statystyki"),
        (Analytics, "Analityka"),
        (Anomalies, "Szczegóły / Anomalie"),
        (LiveDashboard, "Dashboard Live"),
        (KpiCalendar, "Kalendarz KPI"),
        (TvMode, "Tryb TV"),
        (StatusTracking, "Statusy"),
        (Notes, "Notatki"),
        (ProductStats, "Produkty"),
        (ProductCatalog, "Katalog produktów (punkty)"),
        (HourlyHeatmap, "Heatmapa godzinowa"),
        (Kurierzy, "Kurierzy"),
        (UserMapping, "Użytkownicy"),
        (Settings, "Ustawienia"),
        (Help, "Dokumentacja"),
    };
}

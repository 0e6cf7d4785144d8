/*
 * Blazor page, restricted by the "hourly-heatmap" policy, that asks the injected service for a
 * heatmap report covering a date range and process, first when the component initializes. ColorFor
 * turns a value into a red-to-yellow-to-green cell colour.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PelvoTor.Services;

namespace PelvoTor.Components.Pages;

[Authorize(Policy = "hourly-heatmap")]
public partial class HourlyHeatmap : ComponentBase
{
    [Inject] private HourlyHeatmapService Svc { get; set; } = null!;

    /// <summary>
    /// Defaults to the last 30 days, ending at today's local midnight.
    /// </summary>
    private DateTime from = DateTime.Today.AddDays(-30);
    private DateTime to = DateTime.Today;
    private HourlyHeatmapService.Process process = HourlyHeatmapService.Process.Collecting;
    private HeatmapReport? report;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Replaces the report; it stays null until this first load finishes.
        report = await Svc.GetReportAsync(from, to, process);
    }

    // Kolor RGB skalowany od minZ (czerwony) do maxZ (zielony), środek = żółty.
    private static string ColorFor(double zamH, double minZ, double maxZ)
    {
        // An empty or inverted range returns gray, which also avoids dividing by zero.
        if (maxZ <= minZ) return "#e6e6e6";
        // For example, zamH 5 with range 0..10 gives t 0.5, which takes the else branch with u 0
        // and yields rgb(255,243,205).
        double t = Math.Clamp((zamH - minZ) / (maxZ - minZ), 0, 1);
        // 0=czerwony, 0.5=żółty, 1=zielony
        int r, g, b;
        if (t < 0.5)
        {
            double u = t / 0.5;
            // The int casts truncate toward zero rather than round.
            r = (int)(248 + (255 - 248) * u);     // 248 → 255
            g = (int)(215 + (243 - 215) * u);     // 215 → 243
            b = (int)(218 + (205 - 218) * u);     // 218 → 205
        }
        else
        {
            double u = (t - 0.5) / 0.5;
            r = (int)(255 + (182 - 255) * u);     // 255 → 182
            g = (int)(243 + (230 - 243) * u);     // 243 → 230
            b = (int)(205 + (192 - 205) * u);     // 205 → 192
        }
        return $"rgb({r},{g},{b})";
    }
}

/*
 * Builds chart payloads from the page's already loaded trend and hourly statistics and passes them
 * to JavaScript functions through JSRuntime, one call per canvas id. The selected trendPeriod
 * picks which trend list feeds three line charts that share one label array. Two optional
 * dual-axis hourly charts follow, then the collector and packer comparison renderers. The data
 * fields must be filled before this runs, and an empty list for the selected period stops the
 * method before any chart is drawn.
 */
using PelvoTor.Services;
using PelvoTor.Services.Models;
using Microsoft.JSInterop;

namespace PelvoTor.Components.Pages;

public partial class Analytics
{
    /// <summary>
    /// Runs the chart calls strictly one after another, since each JS call is awaited before the
    /// next payload is sent; the comparison charts are reached only if nothing earlier returned or
    /// threw.
    /// </summary>
    private async Task RenderChartsAsync()
    {
        // Any exception from building a payload or from a JS call ends the remaining rendering at
        // that point and is swallowed by the catch below, so the caller never sees it.
        try
        {
            // Trend charts for the selected period; nothing is drawn when that period has no data
            if ((trendPeriod == "daily" && !dailyTrends.Any())
                || (trendPeriod == "weekly" && !weeklyTrends.Any())
                || (trendPeriod == "monthly" && !monthlyTrends.Any()))
            {
                // This return skips every later chart too, including the hourly and comparison
                // ones, not just the trend charts.
                return;
            }

            // Any trendPeriod other than "weekly" or "monthly" falls to the daily branch. Daily
            // labels use the MM-dd format, so a date of 5 March becomes "03-05". The four arrays
            // come from the same list in the same order, so index i of each describes the same
            // period.
            var (trendLabels, orderCounts, collectingTrend, packingTrend) = trendPeriod switch
            {
                "weekly" => (
                    weeklyTrends.Select(t => t.WeekLabel).ToArray(),
                    weeklyTrends.Select(t => t.OrderCount).ToArray(),
                    weeklyTrends.Select(t => t.AvgCollectingTime).ToArray(),
                    weeklyTrends.Select(t => t.AvgPackingTime).ToArray()),
                "monthly" => (
                    monthlyTrends.Select(t => t.MonthLabel).ToArray(),
                    monthlyTrends.Select(t => t.OrderCount).ToArray(),
                    monthlyTrends.Select(t => t.AvgCollectingTime).ToArray(),
                    monthlyTrends.Select(t => t.AvgPackingTime).ToArray()),
                _ => (
                    dailyTrends.Select(t => t.Date.ToString("MM-dd")).ToArray(),
                    dailyTrends.Select(t => t.OrderCount).ToArray(),
                    dailyTrends.Select(t => t.AvgCollectingTime).ToArray(),
                    dailyTrends.Select(t => t.AvgPackingTime).ToArray())
            };

            // All three trend payloads reuse trendLabels, which keeps their x axes aligned point
            // for point.
            var trendChartData = new
            {
                labels = trendLabels,
                datasets = new[] {
                    new { 
                        label = "Liczba zamówień", 
                        data = orderCounts,
                        backgroundColor = "rgba(54, 162, 235, 0.6)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 3,
                        tension = 0.4,
                        fill = true
                    }
                }
            };
            
            var collectingChartData = new
            {
                labels = trendLabels,
                datasets = new[] {
                    new { 
                        label = "Śr. czas zbierania (s)", 
                        data = collectingTrend,
                        backgroundColor = "rgba(0, 146, 68, 0.2)",
                        borderColor = "rgba(0, 146, 68, 1)",
                        borderWidth = 3,
                        tension = 0.4,
                        fill = true
                    }
                }
            };
            
            var packingChartData = new
            {
                labels = trendLabels,
                datasets = new[] {
                    new { 
                        label = "Śr. czas pakowania (s)", 
                        data = packingTrend,
                        backgroundColor = "rgba(193, 209, 28, 0.2)",
                        borderColor = "rgba(193, 209, 28, 1)",
                        borderWidth = 3,
                        tension = 0.4,
                        fill = true
                    }
                }
            };
            
            // The same options object goes to all three trend charts; its flags are read by the JS
            // side.
            var trendOptions = new {
                yAxisTitle = true,
                xAxisTitle = false
            };
            
            // The first argument names the target element id on the page, so each id here must
            // match a canvas rendered by the component markup.
            await JSRuntime.InvokeVoidAsync("renderLineChart", "dailyOrdersChart", trendChartData, trendOptions);
            await JSRuntime.InvokeVoidAsync("renderLineChart", "collectingTrendChart", collectingChartData, trendOptions);
            await JSRuntime.InvokeVoidAsync("renderLineChart", "packingTrendChart", packingChartData, trendOptions);

            // Hourly performance chart & time analysis for collectors
            if (hourlyAnalysis != null && hourlyAnalysis.HourlyStats.Any())
            {
                // D2 pads the hour to two digits, so hour 7 gives "07:00" and hour 14 gives
                // "14:00".
                var labels = hourlyAnalysis.HourlyStats.Select(h => $"{h.Hour:D2}:00").ToArray();
                var data = hourlyAnalysis.HourlyStats.Select(h => h.OrderCount).ToArray();
                var collectingTimes = hourlyAnalysis.HourlyStats.Select(h => h.AvgCollectingTime).ToArray();
                
                // The two datasets are bound to different y axes through yAxisID, letting order
                // counts and times in seconds keep their own scales.
                var chartData = new
                {
                    labels = labels,
                    datasets = new object[] {
                        new { 
                            label = "Liczba zamówień", 
                            data = data,
                            backgroundColor = "rgba(54, 162, 235, 0.6)",
                            borderColor = "rgba(54, 162, 235, 1)",
                            borderWidth = 2,
                            tension = 0.4,
                            yAxisID = "y"
                        },
                        new { 
                            label = "Śr. czas zbierania (s)", 
                            data = collectingTimes,
                            backgroundColor = "rgba(0, 146, 68, 0.2)",
                            borderColor = "rgba(0, 146, 68, 1)",
                            borderWidth = 2,
                            tension = 0.4,
                            yAxisID = "y1"
                        }
                    }
                };
                
                // The keys under scales ("y" and "y1") must match the yAxisID values above. y1
                // sits on the right and its grid lines are not drawn across the chart area, so
                // only the left axis draws grid lines.
                object options = new { 
                    responsive = true,
                    maintainAspectRatio = false,
                    scales = new {
                        y = new { title = new { display = true, text = "Liczba zamówień" } },
                        y1 = new { title = new { display = true, text = "Średni czas (s)" }, position = "right", grid = new { drawOnChartArea = false } }
                    }
                };
                
                // Skipped entirely when hourlyAnalysis is null or has no hourly rows, leaving that
                // canvas without a chart from this call.
                await JSRuntime.InvokeVoidAsync("renderDualAxisChart", "hourlyPerformanceChart", chartData, options);
            }

            // Hourly performance chart for packers
            if (hourlyPackingAnalysis != null && hourlyPackingAnalysis.HourlyStats.Any())
            {
                // Same construction as the collector hourly chart, fed from hourlyPackingAnalysis
                // and sent to its own canvas id.
                var labels = hourlyPackingAnalysis.HourlyStats.Select(h => $"{h.Hour:D2}:00").ToArray();
                var data = hourlyPackingAnalysis.HourlyStats.Select(h => h.OrderCount).ToArray();
                var collectingTimes = hourlyPackingAnalysis.HourlyStats.Select(h => h.AvgCollectingTime).ToArray();
                
                var chartData = new
                {
                    labels = labels,
                    datasets = new object[] {
                        new { 
                            label = "Liczba zamówień", 
                            data = data,
                            backgroundColor = "rgba(54, 162, 235, 0.6)",
                            borderColor = "rgba(54, 162, 235, 1)",
                            borderWidth = 2,
                            tension = 0.4,
                            yAxisID = "y"
                        },
                        new { 
                            label = "Śr. czas pakowania (s)", 
                            data = collectingTimes,
                            backgroundColor = "rgba(193, 209, 28, 0.2)",
                            borderColor = "rgba(193, 209, 28, 1)",
                            borderWidth = 2,
                            tension = 0.4,
                            yAxisID = "y1"
                        }
                    }
                };
                
                // Identical axis layout to the collector hourly chart, so both hourly charts read
                // the same way.
                object options = new { 
                    responsive = true,
                    maintainAspectRatio = false,
                    scales = new {
                        y = new { title = new { display = true, text = "Liczba zamówień" } },
                        y1 = new { title = new { display = true, text = "Średni czas (s)" }, position = "right", grid = new { drawOnChartArea = false } }
                    }
                };
                
                // Like the collector chart, this runs only when packing hourly data exists.
                await JSRuntime.InvokeVoidAsync("renderDualAxisChart", "hourlyPackingPerformanceChart", chartData, options);
            }

            // Collector comparison chart
            await RenderCollectorComparisonChart();
            
            // Packer comparison chart
            await RenderPackerComparisonChart();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, without the stack trace, and the page stays in
            // whatever partly drawn state it reached.
            Console.WriteLine($"Error rendering charts: {ex.Message}");
        }
    }
}

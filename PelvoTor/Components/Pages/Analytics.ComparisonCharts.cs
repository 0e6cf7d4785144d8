/*
 * Builds chart data and option objects for the collector and packer comparison charts and passes
 * them to JavaScript through JSRuntime, where the drawing itself happens. Each of the two methods
 * picks one of two modes from a page flag. In time-series mode it draws one line per person across
 * the dates in the daily trend list, using the single metric chosen by a metric string. Otherwise
 * it draws one category per person from the performance list, with datasets added only for the
 * metrics whose left-axis or right-axis toggle is on. Both methods read page fields and never
 * change them, and both catch and log every exception instead of rethrowing it.
 */
using Microsoft.AspNetCore.Components;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using Microsoft.JSInterop;
using System.Security.Claims;
using PelvoTor.Components.Shared;
using Microsoft.AspNetCore.Http;

namespace PelvoTor.Components.Pages
{
    public partial class Analytics
    {
        /// <summary>
        /// Draws the collector chart into the element with id collectorComparisonChart. The show
        /// flags, metric string and data lists are read when the method is called, so toggling a
        /// flag changes nothing on screen until the method runs again.
        /// </summary>
        private async Task RenderCollectorComparisonChart()
        {
            try
            {
                // An empty performance list stops both modes, even the time-series mode that never
                // reads this list, so daily trends alone are not enough to draw anything. Nothing
                // is sent to JavaScript in that case, so whatever the element showed before is
                // left untouched.
                if (!collectorPerformance.Any()) return;

                // The time-series branch ends with its own return, so the per-axis toggles further
                // down only matter when this flag is false.
                if (showCollectorTimeSeries)
                {
                    // With performance data but no daily trends, the method also returns without
                    // any interop call.
                    if (!collectorDailyTrends.Any()) return;
                    
                    // Group by collector and create separate datasets
                    var dates = collectorDailyTrends.Select(t => t.Date).Distinct().OrderBy(d => d).ToList();
                    // The labels carry only month and day, so a range that crosses a year boundary
                    // can show the same label twice, once for each year's date.
                    var labels = dates.Select(d => d.ToString("MM-dd")).ToArray();
                    // Collectors are sorted by name, and that sorted position is the index that
                    // picks the colour below. A collector's colour can therefore change when
                    // another name enters or leaves the data.
                    var collectors = collectorDailyTrends.Select(t => t.CollectorName).Distinct().OrderBy(n => n).ToList();
                    
                    // Eight colours are available. The ninth collector in sorted order gets index
                    // 8, and 8 % 8 = 0 gives it the same colour as the first.
                    var colors = new string[] { 
                        "rgba(0, 146, 68, 1)", "rgba(193, 209, 28, 1)", "rgba(54, 162, 235, 1)", 
                        "rgba(255, 99, 132, 1)", "rgba(255, 159, 64, 1)", "rgba(153, 102, 255, 1)",
                        "rgba(75, 192, 192, 1)", "rgba(255, 205, 86, 1)"
                    };
                    
                    // The index passed to the Select overload is the collector's position in the
                    // sorted list, not its position in the trend data.
                    var datasets = collectors.Select((collector, index) =>
                    {
                        // Each collector gets one value per shared date, in the same order as the
                        // labels, so every dataset has exactly as many points as there are labels.
                        // Each point is a linear search through the whole trend list, so the work
                        // grows as collectors times dates times trend rows.
                        var data = dates.Select(date =>
                        {
                            // Only the first row matching both name and date is used. If the list
                            // holds two rows for the same collector and day, the second one is
                            // ignored rather than added.
                            var trend = collectorDailyTrends.FirstOrDefault(t => t.CollectorName == collector && t.Date == date);
                            // A date with no row for this collector becomes null, which leaves a
                            // gap in that line. The cast to object? gives both branches one common
                            // type, so the numbers are boxed. A metric string outside the five
                            // known keys turns every point into null, and the chart then shows
                            // empty lines.
                            return trend == null ? (object?)null : collectorTimeSeriesMetric switch
                            {
                                "orders" => trend.OrderCount,
                                "lines" => trend.TotalOrderLines,
                                "items" => trend.TotalItems,
                                "weight" => trend.TotalWeight,
                                "time" => trend.AvgCollectingTime,
                                _ => null
                            };
                        }).ToArray();

                        // The fill colour is made by swapping the closing "1)" for "0.2)". For
                        // example, rgba(0, 146, 68, 1) becomes rgba(0, 146, 68, 0.2). This only
                        // works because every palette entry ends in an alpha of exactly 1.
                        // spanGaps set to false keeps the null days as visible breaks instead of
                        // joining the points around them.
                        return new
                        {
                            label = collector,
                            data = data,
                            borderColor = colors[index % colors.Length],
                            backgroundColor = colors[index % colors.Length].Replace("1)", "0.2)"),
                            borderWidth = 2,
                            tension = 0.4,
                            spanGaps = false,
                            skipNull = true
                        };
                    }).ToArray();

                    var chartData = new
                    {
                        labels = labels,
                        datasets = datasets
                    };
                    
                    // The y-axis title follows the same five keys as the value switch above. An
                    // unknown key falls back to the generic "Wartość" title, matching the all-null
                    // data.
                    string GetMetricLabel() => collectorTimeSeriesMetric switch
                    {
                        "orders" => "Liczba zamówień",
                        "lines" => "Liczba pozycji",
                        "items" => "Liczba sztuk",
                        "weight" => $"Waga ({wu})",
                        "time" => "Śr. czas zbierania (s)",
                        _ => "Wartość"
                    };

                    // Index interaction with intersect off makes hovering anywhere over a date
                    // show every collector's value for that date together, not just the value of
                    // the nearest line.
                    var chartOptions = new
                    {
                        responsive = true,
                        maintainAspectRatio = false,
                        interaction = new
                        {
                            mode = "index",
                            intersect = false
                        },
                        plugins = new
                        {
                            legend = new
                            {
                                display = true,
                                position = "top"
                            },
                            tooltip = new
                            {
                                mode = "index",
                                intersect = false
                            }
                        },
                        scales = new
                        {
                            y = new
                            {
                                beginAtZero = true,
                                title = new
                                {
                                    display = true,
                                    text = GetMetricLabel()
                                }
                            },
                            x = new
                            {
                                title = new
                                {
                                    display = true,
                                    text = "Data"
                                }
                            }
                        }
                    };
                    
                    // The JavaScript function is looked up by name in the browser, so renaming it
                    // there breaks this call. Such a failure is only logged by the catch below.
                    await JSRuntime.InvokeVoidAsync("renderLineChart", "collectorComparisonChart", chartData, chartOptions);
                    // This return keeps the per-axis datasets from also being built and drawn over
                    // the same element.
                    return;
                }

                // Category labels keep the order of the performance list, with no sorting. Every
                // dataset below is projected from that same list, so element i of each data array
                // belongs to label i.
                var collectorNames = collectorPerformance.Select(c => c.CollectorName).ToArray();
                // The datasets are anonymous objects, so they are collected as object. The order
                // in which they are added decides their order in the legend.
                var datasetsList = new List<object>();

                // Left axis metrics
                if (showCollectorOrdersLeft)
                {
                    // Left-axis datasets use alpha 0.7 and a border width of 1. The matching
                    // right-axis dataset for the same metric uses alpha 0.4 and width 2 with the
                    // same base colour, so when one metric is switched on for both axes the two
                    // bars are told apart by these and by the (L)/(P) label suffix.
                    datasetsList.Add(new
                    {
                        label = "Liczba zamówień (L)",
                        data = collectorPerformance.Select(c => c.OrderCount).ToArray(),
                        backgroundColor = "rgba(54, 162, 235, 0.7)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Weight is added second, after order count, even though the axis flags below list
                // it fourth. The legend therefore follows this order: orders, weight, lines,
                // items, time.
                if (showCollectorWeightLeft)
                {
                    datasetsList.Add(new
                    {
                        label = $"Waga (L) ({wu})",
                        data = collectorPerformance.Select(c => c.TotalWeight).ToArray(),
                        backgroundColor = "rgba(108, 117, 125, 0.7)",
                        borderColor = "rgba(108, 117, 125, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Order lines for each collector, plotted against the left scale like the other
                // datasets marked yAxisID y.
                if (showCollectorLinesLeft)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba pozycji (L)",
                        data = collectorPerformance.Select(c => c.TotalOrderLines).ToArray(),
                        backgroundColor = "rgba(255, 159, 64, 0.7)",
                        borderColor = "rgba(255, 159, 64, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Item totals for each collector, also on the left scale.
                if (showCollectorItemsLeft)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba sztuk (L)",
                        data = collectorPerformance.Select(c => c.TotalItems).ToArray(),
                        backgroundColor = "rgba(153, 102, 255, 0.7)",
                        borderColor = "rgba(153, 102, 255, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Average collecting time per order comes from the performance list. This is a
                // different property from the AvgCollectingTime used in time-series mode.
                if (showCollectorTimeLeft)
                {
                    datasetsList.Add(new
                    {
                        label = "Średni czas (L) (s)",
                        data = collectorPerformance.Select(c => c.AvgCollectingTimePerOrder).ToArray(),
                        backgroundColor = "rgba(0, 146, 68, 0.7)",
                        borderColor = "rgba(0, 146, 68, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Right axis metrics
                if (showCollectorOrdersRight)
                {
                    // Right-axis datasets point at y1. The two axes scale on their own, so a large
                    // metric on one side does not flatten a small metric on the other.
                    datasetsList.Add(new
                    {
                        label = "Liczba zamówień (P)",
                        data = collectorPerformance.Select(c => c.OrderCount).ToArray(),
                        backgroundColor = "rgba(54, 162, 235, 0.4)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Weight on the right axis, added in the same position in the order as its
                // left-axis counterpart.
                if (showCollectorWeightRight)
                {
                    datasetsList.Add(new
                    {
                        label = $"Waga (P) ({wu})",
                        data = collectorPerformance.Select(c => c.TotalWeight).ToArray(),
                        backgroundColor = "rgba(108, 117, 125, 0.4)",
                        borderColor = "rgba(108, 117, 125, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Order lines on the right axis.
                if (showCollectorLinesRight)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba pozycji (P)",
                        data = collectorPerformance.Select(c => c.TotalOrderLines).ToArray(),
                        backgroundColor = "rgba(255, 159, 64, 0.4)",
                        borderColor = "rgba(255, 159, 64, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Item totals on the right axis.
                if (showCollectorItemsRight)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba sztuk (P)",
                        data = collectorPerformance.Select(c => c.TotalItems).ToArray(),
                        backgroundColor = "rgba(153, 102, 255, 0.4)",
                        borderColor = "rgba(153, 102, 255, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Average collecting time on the right axis, using the same property as its
                // left-axis version.
                if (showCollectorTimeRight)
                {
                    datasetsList.Add(new
                    {
                        label = "Średni czas (P) (s)",
                        data = collectorPerformance.Select(c => c.AvgCollectingTimePerOrder).ToArray(),
                        backgroundColor = "rgba(0, 146, 68, 0.4)",
                        borderColor = "rgba(0, 146, 68, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // If every toggle is off, the datasets array is empty and the chart is still sent,
                // with the collector names as labels and no values.
                var chartData2 = new
                {
                    labels = collectorNames,
                    datasets = datasetsList.ToArray()
                };

                // Each axis is shown only when at least one of the five toggles for its side is
                // on. Turning every right toggle off therefore hides y1 while the left axis stays.
                var options = new
                {
                    responsive = true,
                    maintainAspectRatio = false,
                    interaction = new
                    {
                        mode = "index",
                        intersect = false
                    },
                    plugins = new
                    {
                        legend = new { display = true, position = "top" },
                        tooltip = new { mode = "index", intersect = false }
                    },
                    scales = new
                    {
                        y = new
                        {
                            type = "linear",
                            display = showCollectorOrdersLeft || showCollectorLinesLeft || showCollectorItemsLeft || showCollectorWeightLeft || showCollectorTimeLeft,
                            position = "left",
                            beginAtZero = true,
                            title = new { display = true, text = "Lewa oś" }
                        },
                        y1 = new
                        {
                            type = "linear",
                            display = showCollectorOrdersRight || showCollectorLinesRight || showCollectorItemsRight || showCollectorWeightRight || showCollectorTimeRight,
                            position = "right",
                            beginAtZero = true,
                            grid = new { drawOnChartArea = false },
                            title = new { display = true, text = "Prawa oś" }
                        },
                        x = new { title = new { display = true, text = "Zbieracz" } }
                    }
                };

                // This uses a different JavaScript function from the time-series path but the same
                // element id, so each mode replaces whatever the other one drew last.
                await JSRuntime.InvokeVoidAsync("renderDualAxisChart", "collectorComparisonChart", chartData2, options);
            }
            catch (Exception ex)
            {
                // Only the message goes to the console, without the stack trace. The page then
                // keeps running with the chart in whatever state the failed call left it.
                Console.WriteLine($"Error rendering collector comparison chart: {ex.Message}");
            }
        }

        /// <summary>
        /// Draws the packer chart into packerComparisonChart, following the same two-mode flow as
        /// the collector method. Its data comes from the packer fields and its own show flags.
        /// </summary>
        private async Task RenderPackerComparisonChart()
        {
            try
            {
                // As in the collector method, an empty packer performance list also blocks
                // time-series mode.
                if (!packerPerformance.Any()) return;

                // The packer time-series flag is checked on its own, so each chart can be in a
                // different mode.
                if (showPackerTimeSeries)
                {
                    // Performance data without daily trends again ends the method with no interop
                    // call.
                    if (!packerDailyTrends.Any()) return;
                    
                    // The shared, ascending date axis sets both the label order and the point
                    // order for every packer line.
                    var dates = packerDailyTrends.Select(t => t.Date).Distinct().OrderBy(d => d).ToList();
                    var labels = dates.Select(d => d.ToString("MM-dd")).ToArray();
                    // Packers are sorted by name, and their position in that sorted list picks the
                    // colour.
                    var packers = packerDailyTrends.Select(t => t.PackerName).Distinct().OrderBy(n => n).ToList();
                    
                    // The first two colours are in the opposite order from the collector palette,
                    // so the first-sorted packer gets the yellow-green and the second gets the
                    // green. As before, the ninth packer wraps back to the first colour.
                    var colors = new string[] { 
                        "rgba(193, 209, 28, 1)", "rgba(0, 146, 68, 1)", "rgba(54, 162, 235, 1)", 
                        "rgba(255, 99, 132, 1)", "rgba(255, 159, 64, 1)", "rgba(153, 102, 255, 1)",
                        "rgba(75, 192, 192, 1)", "rgba(255, 205, 86, 1)"
                    };
                    
                    var datasets = packers.Select((packer, index) =>
                    {
                        // Each point is null when there is no packer row for that date, and only
                        // the first matching row is used if there are duplicates.
                        var data = dates.Select(date =>
                        {
                            var trend = packerDailyTrends.FirstOrDefault(t => t.PackerName == packer && t.Date == date);
                            // The time key reads AvgPackingTime. Any key that is not recognised
                            // gives null for every point.
                            return trend == null ? (object?)null : packerTimeSeriesMetric switch
                            {
                                "orders" => trend.OrderCount,
                                "lines" => trend.TotalOrderLines,
                                "items" => trend.TotalItems,
                                "weight" => trend.TotalWeight,
                                "time" => trend.AvgPackingTime,
                                _ => null
                            };
                        }).ToArray();

                        // The fill colour again relies on the trailing "1)" in each palette entry
                        // being replaced with "0.2)".
                        return new
                        {
                            label = packer,
                            data = data,
                            borderColor = colors[index % colors.Length],
                            backgroundColor = colors[index % colors.Length].Replace("1)", "0.2)"),
                            borderWidth = 2,
                            tension = 0.4,
                            spanGaps = false,
                            skipNull = true
                        };
                    }).ToArray();

                    var chartData = new
                    {
                        labels = labels,
                        datasets = datasets
                    };
                    
                    // The y-axis titles match the value keys. Only the time title differs from the
                    // collector version.
                    string GetMetricLabel() => packerTimeSeriesMetric switch
                    {
                        "orders" => "Liczba zamówień",
                        "lines" => "Liczba pozycji",
                        "items" => "Liczba sztuk",
                        "weight" => $"Waga ({wu})",
                        "time" => "Śr. czas pakowania (s)",
                        _ => "Wartość"
                    };

                    // The options match the collector line chart, so hovering over a date lists
                    // every packer's value for that day.
                    var chartOptions = new
                    {
                        responsive = true,
                        maintainAspectRatio = false,
                        interaction = new
                        {
                            mode = "index",
                            intersect = false
                        },
                        plugins = new
                        {
                            legend = new
                            {
                                display = true,
                                position = "top"
                            },
                            tooltip = new
                            {
                                mode = "index",
                                intersect = false
                            }
                        },
                        scales = new
                        {
                            y = new
                            {
                                beginAtZero = true,
                                title = new
                                {
                                    display = true,
                                    text = GetMetricLabel()
                                }
                            },
                            x = new
                            {
                                title = new
                                {
                                    display = true,
                                    text = "Data"
                                }
                            }
                        }
                    };
                    
                    // This return keeps the per-axis packer datasets from being drawn over the
                    // line chart.
                    await JSRuntime.InvokeVoidAsync("renderLineChart", "packerComparisonChart", chartData, chartOptions);
                    return;
                }

                // Packer names stay in performance-list order, and each data array below is
                // projected from the same list, so the values line up with these labels.
                var packerNames = packerPerformance.Select(p => p.PackerName).ToArray();
                // Insertion order again fixes the legend order: orders, weight, lines, items,
                // time.
                var datasetsList = new List<object>();

                // Left axis metrics
                if (showPackerOrdersLeft)
                {
                    // Left-axis packer datasets use the same alpha 0.7 and border width 1 as the
                    // collector chart.
                    datasetsList.Add(new
                    {
                        label = "Liczba zamówień (L)",
                        data = packerPerformance.Select(p => p.OrderCount).ToArray(),
                        backgroundColor = "rgba(54, 162, 235, 0.7)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Packer weight on the left axis.
                if (showPackerWeightLeft)
                {
                    datasetsList.Add(new
                    {
                        label = $"Waga (L) ({wu})",
                        data = packerPerformance.Select(p => p.TotalWeight).ToArray(),
                        backgroundColor = "rgba(108, 117, 125, 0.7)",
                        borderColor = "rgba(108, 117, 125, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Packer order lines on the left axis.
                if (showPackerLinesLeft)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba pozycji (L)",
                        data = packerPerformance.Select(p => p.TotalOrderLines).ToArray(),
                        backgroundColor = "rgba(255, 159, 64, 0.7)",
                        borderColor = "rgba(255, 159, 64, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Packer item totals on the left axis.
                if (showPackerItemsLeft)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba sztuk (L)",
                        data = packerPerformance.Select(p => p.TotalItems).ToArray(),
                        backgroundColor = "rgba(153, 102, 255, 0.7)",
                        borderColor = "rgba(153, 102, 255, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Packer time uses AvgPackingTimePerOrder and the yellow-green base colour, where
                // the collector chart uses green for its time metric.
                if (showPackerTimeLeft)
                {
                    datasetsList.Add(new
                    {
                        label = "Śr. czas (L) (s)",
                        data = packerPerformance.Select(p => p.AvgPackingTimePerOrder).ToArray(),
                        backgroundColor = "rgba(193, 209, 28, 0.7)",
                        borderColor = "rgba(193, 209, 28, 1)",
                        borderWidth = 1,
                        yAxisID = "y"
                    });
                }

                // Right axis metrics
                if (showPackerOrdersRight)
                {
                    // Right-axis packer datasets point at y1 and use alpha 0.4 and border width 2.
                    datasetsList.Add(new
                    {
                        label = "Liczba zamówień (P)",
                        data = packerPerformance.Select(p => p.OrderCount).ToArray(),
                        backgroundColor = "rgba(54, 162, 235, 0.4)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Packer weight on the right axis.
                if (showPackerWeightRight)
                {
                    datasetsList.Add(new
                    {
                        label = $"Waga (P) ({wu})",
                        data = packerPerformance.Select(p => p.TotalWeight).ToArray(),
                        backgroundColor = "rgba(108, 117, 125, 0.4)",
                        borderColor = "rgba(108, 117, 125, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Packer order lines on the right axis.
                if (showPackerLinesRight)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba pozycji (P)",
                        data = packerPerformance.Select(p => p.TotalOrderLines).ToArray(),
                        backgroundColor = "rgba(255, 159, 64, 0.4)",
                        borderColor = "rgba(255, 159, 64, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Packer item totals on the right axis.
                if (showPackerItemsRight)
                {
                    datasetsList.Add(new
                    {
                        label = "Liczba sztuk (P)",
                        data = packerPerformance.Select(p => p.TotalItems).ToArray(),
                        backgroundColor = "rgba(153, 102, 255, 0.4)",
                        borderColor = "rgba(153, 102, 255, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // Packer time on the right axis, in the same yellow-green as the left-axis
                // version.
                if (showPackerTimeRight)
                {
                    datasetsList.Add(new
                    {
                        label = "Śr. czas (P) (s)",
                        data = packerPerformance.Select(p => p.AvgPackingTimePerOrder).ToArray(),
                        backgroundColor = "rgba(193, 209, 28, 0.4)",
                        borderColor = "rgba(193, 209, 28, 1)",
                        borderWidth = 2,
                        yAxisID = "y1"
                    });
                }

                // With no toggles on, this sends the packer names with an empty datasets array.
                var chartData2 = new
                {
                    labels = packerNames,
                    datasets = datasetsList.ToArray()
                };

                // Each axis's visibility comes from its own five packer toggles, and y1 again
                // keeps its grid lines off the chart area.
                var options = new
                {
                    responsive = true,
                    maintainAspectRatio = false,
                    interaction = new
                    {
                        mode = "index",
                        intersect = false
                    },
                    plugins = new
                    {
                        legend = new { display = true, position = "top" },
                        tooltip = new { mode = "index", intersect = false }
                    },
                    scales = new
                    {
                        y = new
                        {
                            type = "linear",
                            display = showPackerOrdersLeft || showPackerLinesLeft || showPackerItemsLeft || showPackerWeightLeft || showPackerTimeLeft,
                            position = "left",
                            beginAtZero = true,
                            title = new { display = true, text = "Lewa oś" }
                        },
                        y1 = new
                        {
                            type = "linear",
                            display = showPackerOrdersRight || showPackerLinesRight || showPackerItemsRight || showPackerWeightRight || showPackerTimeRight,
                            position = "right",
                            beginAtZero = true,
                            grid = new { drawOnChartArea = false },
                            title = new { display = true, text = "Prawa oś" }
                        },
                        x = new { title = new { display = true, text = "Pakowacz" } }
                    }
                };

                // The element id is shared by both packer modes, so whichever mode rendered last
                // is what appears.
                await JSRuntime.InvokeVoidAsync("renderDualAxisChart", "packerComparisonChart", chartData2, options);
            }
            catch (Exception ex)
            {
                // Errors from building the data or from the JavaScript call end up here and are
                // written to the console without being rethrown.
                Console.WriteLine($"Error rendering packer comparison chart: {ex.Message}");
            }
        }
    }
}

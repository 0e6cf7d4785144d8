/*
 * Holds the state of the analytics page, which requires the "analytics" authorization policy:
 * hourly and trend analyses kept separately for collecting and packing, flags that choose which
 * metrics and chart series are shown, and the user and hour picked for the hourly drill-down.
 */
using PelvoTor.Services.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using PelvoTor.Services;
using ClosedXML.Excel;
using InspigoERPConnector.Shared;
using System.Security.Claims;
using System.Text.Json;

namespace PelvoTor.Components.Pages
{
    [Authorize(Policy = "analytics")]
    public partial class Analytics : ComponentBase
    {
        /// <summary>
        /// Display toggle: false shows Cases metrics, true shows Points metrics.
        /// </summary>
        private bool pointsMode = false;
        /// <summary>
        /// All four analyses start null, so any code that reads them must handle the not-yet-loaded
        /// case.
        /// </summary>
        private HourlyPerformanceAnalysis? hourlyAnalysis;
        private HourlyPerformanceAnalysis? hourlyPackingAnalysis;
        private PerformanceTrendAnalysis? performanceTrend;
        private PerformanceTrendAnalysis? packingPerformanceTrend;
        /// <summary>
        /// Both start false, so courier stats and charts stay off until these are set.
        /// </summary>
        private bool showCourierStats = false;
        private bool shouldRenderCharts = false;

        /// <summary>
        /// Chart visibility toggles.
        /// </summary>
        private bool showCollectorTimeSeries = true;
        /// <summary>
        /// Only the two time-series flags start true. Each role has the same eight series flags,
        /// with Time only among the Left flags and Orders only among the Right flags.
        /// </summary>
        private bool showPackerTimeSeries = true;
        private bool showCollectorLinesLeft = false;
        private bool showCollectorItemsLeft = false;
        private bool showCollectorWeightLeft = false;
        private bool showCollectorTimeLeft = false;
        private bool showCollectorOrdersRight = false;
        private bool showCollectorLinesRight = false;
        private bool showCollectorItemsRight = false;
        private bool showCollectorWeightRight = false;
        private bool showPackerLinesLeft = false;
        private bool showPackerItemsLeft = false;
        private bool showPackerWeightLeft = false;
        private bool showPackerTimeLeft = false;
        private bool showPackerOrdersRight = false;
        private bool showPackerLinesRight = false;
        private bool showPackerItemsRight = false;
        private bool showPackerWeightRight = false;

        /// <summary>
        /// Hourly drill-down modal state.
        /// </summary>
        private bool showHourlyDetail = false;
        /// <summary>
        /// Both start at zero while showHourlyDetail starts false.
        /// </summary>
        private long hourlyDetailUserId = 0;
        private int hourlyDetailHour = 0;
    }
}

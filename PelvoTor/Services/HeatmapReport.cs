using PelvoTor.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services
{
    /// <summary>
    /// Μοντέλο αναφοράς ωριαίου θερμικού χάρτη.
    /// </summary>
    public sealed class HeatmapReport
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public HourlyHeatmapService.Process Process { get; set; }
        public double MinZamH { get; set; }
        public double MaxZamH { get; set; }
        /// <summary>
        /// Starts as an empty list, so a report with no rows can be enumerated without a null
        /// check.
        /// </summary>
        public List<HeatmapRow> Rows { get; set; } = new();
    }

    /// <summary>
    /// Γραμμή (ένας sales rep/user) στον θερμικό χάρτη.
    /// </summary>
    public sealed class HeatmapRow
    {
        public long UserId { get; set; }
        public string UserName { get; set; } = "";
        /// <summary>
        /// Also empty rather than null until cells are added.
        /// </summary>
        public List<HeatmapCell> Cells { get; set; } = new();
        public int TotalOrders { get; set; }
    }

    /// <summary>
    /// Ένα κελί του θερμικού πίνακα (user × ώρα).
    /// </summary>
    public sealed class HeatmapCell
    {
        public int Hour { get; set; }
        public int OrderCount { get; set; }
        public double ZamH { get; set; }
    }
}

/*
 * Holds courier tiles with overall totals; the to-ship count is recomputed from every tile's
 * OrderCount on each read.
 */
namespace PelvoTor.Services;

public sealed class CourierShipmentsSummary
{
    public List<CourierTile> Tiles { get; set; } = new();
    public DateTime GeneratedAt { get; set; }
    public int ToShipTotal => Tiles.Sum(t => t.OrderCount);
    public int PackedTodayTotal { get; set; }
    public bool DeadlineFromSellasist { get; set; }
    public int OverdueDays { get; set; }
}

namespace PelvoTor.Data;

public class PackingEvent
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public long PackerUserId { get; set; }
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// Nothing here keeps this after StartedAt; an earlier value makes DurationSeconds negative.
    /// </summary>
    public DateTime FinishedAt { get; set; }
    /// <summary>
    /// Summed units, unlike OrderLinesCount. Example: 3 units of one line give 3 here and 1 there.
    /// </summary>
    public int ItemsCount { get; set; }
    /// <summary>
    /// Number of distinct order-line positions — the non-summed line-count
    /// counterpart of ItemsCount.
    /// </summary>
    public int OrderLinesCount { get; set; }
    public decimal TotalWeight { get; set; }
    public int PackerCount { get; set; }
    public bool Simulated { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>Packing window in seconds (FinishedAt - StartedAt).</summary>
    public double DurationSeconds => (FinishedAt - StartedAt).TotalSeconds;
}

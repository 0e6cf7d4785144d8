namespace PelvoTor.Data;

/// <summary>Jedno zamówienie: zbieranie, pakowanie i dane z Sellasist (jeden wiersz na OrderId).</summary>
public class OrderInfo
{
    public long Id { get; set; }
    public long OrderId { get; set; }

    public long? CollectingUserId { get; set; }
    public DateTime? CollectingStartedAt { get; set; }
    public DateTime? CollectingFinishedAt { get; set; }
    public string? InitialCollectingStatus { get; set; }
    public string? FinalCollectingStatus { get; set; }
    public bool CollectingTimeSimulated { get; set; }
    public string? CartName { get; set; }
    public string? CartSessionId { get; set; }
    public int? OrdersInCartSession { get; set; }

    public long? PackingUserId { get; set; }
    public DateTime? PackingStartedAt { get; set; }
    public DateTime? PackingFinishedAt { get; set; }
    public bool PackingTimeSimulated { get; set; }

    public int? ItemsCount { get; set; }
    public int? OrderLinesCount { get; set; }
    public decimal? TotalWeight { get; set; }
    public string? ShipmentName { get; set; }
    public string? ShipmentId { get; set; }
    public DateTime? OrderPlacedAt { get; set; }
    public DateTime? ShipDeadline { get; set; }
    public string? LastStatus { get; set; }
    public DateTime? LastStatusAt { get; set; }
    public DateTime? DoneStatusReachedAt { get; set; }
    public DateTime? IngestedAt { get; set; }
    public DateTime? WorkloadCountedAt { get; set; }
    public bool IsCancelled { get; set; }
    /// <summary>Pakujący z pola dodatkowego zamówienia, po jednym w wierszu.</summary>
    public string? PackedByNames { get; set; }
    public DateTime CreatedAt { get; set; }

    public UserMapping? CollectingUser { get; set; }
    public UserMapping? PackingUser { get; set; }

    /// <summary>
    /// Null unless both packing timestamps are set.
    /// </summary>
    public double? PackingDurationSeconds => PackingStartedAt.HasValue && PackingFinishedAt.HasValue
        ? (PackingFinishedAt.Value - PackingStartedAt.Value).TotalSeconds
        : null;

    /// <summary>Czas zbierania przypadający na jedno zamówienie (sesja wózka dzieli czas na zamówienia).</summary>
    public double? CollectingDurationPerOrderSeconds
    {
        get
        {
            // Null when either collecting timestamp is missing.
            if (!CollectingStartedAt.HasValue || !CollectingFinishedAt.HasValue) return null;
            var seconds = (CollectingFinishedAt.Value - CollectingStartedAt.Value).TotalSeconds;
            // Splits the time only for a cart session with a positive order count. For example,
            // 600 s over a cart of 4 orders gives 150 s each. A null count makes the lifted
            // comparison false, so the full time is returned, as it is for a zero count.
            return !string.IsNullOrEmpty(CartSessionId) && OrdersInCartSession > 0 ? seconds / OrdersInCartSession.Value : seconds;
        }
    }
}

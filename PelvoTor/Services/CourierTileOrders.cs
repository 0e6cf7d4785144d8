namespace PelvoTor.Services;

public enum CourierTileListMode
{
    Waiting = 0,
    Overdue = 1,
    PackedToday = 2,
    BeyondWindow = 3
}

public sealed class CourierTileOrders
{
    /// <summary>
    /// An empty value means no order link; see OrderUrl.
    /// </summary>
    public string SellasistPanelName { get; set; } = "";

    /// <summary>Czytelna etykieta tej grupy zamówień.</summary>
    public string GroupName { get; set; } = "";

    /// <summary>Kategoria listy, którą otwarto — oddzielnie od <see cref="GroupName"/>.</summary>
    public CourierTileListMode Mode { get; set; }

    /// <summary>Znacznik czasu wygenerowania listy po stronie serwera.</summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>Start okna zamówień w tym kafelku.</summary>
    public DateTime WindowStart { get; set; }

    /// <summary>Koniec okna zamówień w tym kafelku.</summary>
    public DateTime CutoffAt { get; set; }

    /// <summary>Termin wzięty z Sellasist (<c>ship_deadline</c>); inaczej liczony wg harmonogramu.</summary>
    public bool DeadlineFromSellasist { get; set; }

    /// <summary>
    /// Z jak starego terminu pokazujemy „Przeterminowane” (dni).
    /// </summary>
    public int OverdueDays { get; set; }

    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public List<CourierTileOrder> Orders { get; set; } = new();

    public string? OrderUrl(long orderId)
    {
        if (!string.IsNullOrWhiteSpace(SellasistPanelName))
            return $"https://{SellasistPanelName}.sellasist.pl/admin/orders/edit/{orderId}";
        return null;
    }
}

public sealed class CourierTileOrder
{
    public long OrderId { get; set; }
    public DateTime? PlacedAt { get; set; }
    public DateTime? ShipDeadline { get; set; }
    public bool IsOverdue { get; set; }
    public string? ShipmentName { get; set; }
    /// <summary>Ostatni status (sellasist_orders.status).</summary>
    public string? LastStatus { get; set; }
    /// <summary>DateTime ostatniej zmiany statusu (null gdy brak).</summary>
    public DateTime? LastStatusAt { get; set; }
    /// <summary>Moment skończenia zbierania (etap 1).</summary>
    public DateTime? CollectingFinishedAt { get; set; }
    /// <summary>Kolektor, który zbierał.</summary>
    public string? CollectorName { get; set; }
    /// <summary>Moment rozpoczęcia pakowania (etap 2).</summary>
    public DateTime? PackingStartedAt { get; set; }
    /// <summary>Moment zapakowania (etap 2).</summary>
    public DateTime? PackedAt { get; set; }
    /// <summary>Pakarz, który pakował.</summary>
    public string? PackerName { get; set; }
    public bool IsCancelled { get; set; }
    public int? ItemsCount { get; set; }
    public int? OrderLinesCount { get; set; }
    public decimal? TotalWeight { get; set; }

    /// <summary>Skrócona etykieta etapu.</summary>
    public string Etap => !PackingStartedAt.HasValue
        ? (!CollectingFinishedAt.HasValue ? "niezebrane" : "zebrane, czeka na pakowanie")
        : "pakowanie w toku";
}

/// <summary>Lekki widok zamówienia: tylko <c>OrderId</c>, <c>Status</c>, <c>IsOverdue</c>.</summary>
public sealed class CourierTileOrderRow
{
    public long OrderId { get; set; }
    public string? Status { get; set; }
    public bool IsOverdue { get; set; }
}

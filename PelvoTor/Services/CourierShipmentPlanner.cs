namespace PelvoTor.Services;

public sealed class CourierTile
{
    public int GroupId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A new tile assumes a pickup unless this is set to false.
    /// </summary>
    public bool HasPickup { get; set; } = true;
    /// <summary>Kolejność wyświetlania kafelka.</summary>
    public int SortOrder { get; set; }
    /// <summary>Liczba zamówień po terminie dla tego przewoźnika.</summary>
    public int OverdueCount { get; set; }
    /// <summary>Zamówienia w kafelku.</summary>
    public List<CourierTileOrderRow> Orders { get; set; } = new();
    /// <summary>URL logo dostawcy.</summary>
    public string? LogoUrl { get; set; }
    /// <summary>Logo dostawcy wbudowane jako <c>data:</c> URL.</summary>
    public string? LogoDataUrl { get; set; }
    /// <summary>
    /// Stored apart from Orders, so it can differ from Orders.Count; the summary's ToShipTotal adds
    /// up this value, not the list.
    /// </summary>
    public int OrderCount { get; set; }
    public DateTime CutoffAt { get; set; }
    public DateTime PickupAt { get; set; }
    public DateTime GreyAt { get; set; }
    public bool IsToday { get; set; }
    public bool IsPastDeadline { get; set; }
    /// <summary>Liczba zamówień zapakowanych dziś w tej grupie.</summary>
    public int PackedTodayForGroup { get; set; }
}

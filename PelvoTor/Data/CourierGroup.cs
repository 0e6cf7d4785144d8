namespace PelvoTor.Data;

/// <summary>Grupa kurierska: metody wysyłki Sellasist z tygodniowym harmonogramem odbiorów.</summary>
public class CourierGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? LogoUrl { get; set; }
    public byte[]? LogoData { get; set; }
    public string? LogoMimeType { get; set; }
    public bool IsActive { get; set; } = true;
    public int ShowForMinutesAfterPickup { get; set; }
    public int SortOrder { get; set; }
    public List<CourierGroupSchedule> Schedules { get; set; } = new();
    public List<CourierGroupShipment> Shipments { get; set; } = new();
}

/// <summary>
/// One weekday slot of a group's pickup schedule. DayOfWeek follows System.DayOfWeek numbering.
/// </summary>
public class CourierGroupSchedule
{
    public int Id { get; set; }
    public int CourierGroupId { get; set; }
    public CourierGroup? CourierGroup { get; set; }
    /// <summary>0 = niedziela … 6 = sobota (System.DayOfWeek).</summary>
    public int DayOfWeek { get; set; }
    public bool IsActive { get; set; }
    /// <summary>Godzina wcięcia w minutach od północy.</summary>
    public int CutoffMinutes { get; set; }
    /// <summary>Godzina odbioru w minutach od północy.</summary>
    public int PickupMinutes { get; set; }
}

/// <summary>
/// Assigns one Sellasist shipment method, identified by its id string, to a courier group.
/// </summary>
public class CourierGroupShipment
{
    public int Id { get; set; }
    public int CourierGroupId { get; set; }
    public CourierGroup? CourierGroup { get; set; }
    public string SellasistShipmentId { get; set; } = string.Empty;
    public string? SellasistShipmentTitle { get; set; }
}

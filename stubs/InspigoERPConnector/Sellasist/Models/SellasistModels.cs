// Stand-in for the models of the outside Sellasist client library (InspigoERPConnector.Shared):
// only the members that PelvoTor reads, in the JSON shape the stand-in server serves (snake_case).
namespace InspigoERPConnector.Shared.Sellasist.Models;

public class SellasistStatus
{
    public string Name { get; set; } = "";
}

public class SellasistShippingMethod
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>A price list of the panel (used as the product-minutes field).</summary>
public class SellasistPriceField
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>An additional field of orders.</summary>
public class SellasistOrderField
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>An additional field of products.</summary>
public class SellasistProductField
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class SellasistOrder
{
    public DateTime Date { get; set; }
    /// <summary>Ship-by date as the panel sends it (a string, or a sentinel "0000-00-00").</summary>
    public object? Deadline { get; set; }
    public SellasistOrderStatus? Status { get; set; }
    public SellasistOrderShipment? Shipment { get; set; }
    public List<SellasistCart>? Carts { get; set; }
}

public class SellasistOrderStatus
{
    public string Name { get; set; } = "";
}

public class SellasistOrderShipment
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>One order line.</summary>
public class SellasistCart
{
    public string ProductId { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Ean { get; set; } = "";
    public string Name { get; set; } = "";
    public string Location { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    public decimal? Price { get; set; }
}

/// <summary>One entry of the order journal.</summary>
public class SellasistLog
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public string? UserId { get; set; }
    public string Action { get; set; } = "";
    public DateTime Date { get; set; }
}

public class SellasistProduct
{
    public long Id { get; set; }
    public string? Symbol { get; set; }
    public string? Ean { get; set; }
    public string? Name { get; set; }
    public decimal? Weight { get; set; }
    public List<SellasistProductFieldValue>? AdditionalFields { get; set; }
}

public class SellasistProductFieldValue
{
    public int FieldId { get; set; }
    public string? Value { get; set; }
}

namespace PelvoTor.Data;

/// <summary>Pozycja zamówienia z Sellasist (GetOrderById).</summary>
public class OrderItem
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public string? Sku { get; set; }
    public string? Ean { get; set; }
    public string? Name { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// May hold the id of a product not yet in the catalogue, because the database has no foreign
    /// key here.
    /// </summary>
    public long? ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal? UnitWeight { get; set; }
    public decimal? UnitPrice { get; set; }

    /// <summary>Produkt z katalogu; pozycja może powstać przed nim (bez ograniczenia FK w bazie).</summary>
    public Product? Product { get; set; }
}

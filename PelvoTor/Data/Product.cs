/*
 * Product record keyed by ProductId, carrying optional identifiers, weight, points and category
 * fields plus hidden and excluded-from-counting flags.
 */
using System.ComponentModel.DataAnnotations;

namespace PelvoTor.Data;

public class Product
{
    /// <summary>
    /// The Key attribute marks ProductId as the primary key.
    /// </summary>
    [Key]
    public long ProductId { get; set; }
    public string? Sku { get; set; }
    public string? Ean { get; set; }
    public string? Name { get; set; }
    public decimal? Weight { get; set; }
    public decimal? Points { get; set; }
    public string? Category { get; set; }
    public string? Subcategory { get; set; }
    public bool Hidden { get; set; }
    public bool ExcludedFromCounting { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/*
 * Records one status transition of an order: the user, the from and to statuses, when it happened,
 * and when it was stored.
 */
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Data;

public record StatusChangeLog
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public int UserId { get; set; }
    public string FromStatus { get; set; } = string.Empty;
    public string ToStatus { get; set; } = string.Empty;
    public DateTime ChangedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

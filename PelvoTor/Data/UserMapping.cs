using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Data;

public record UserMapping
{
    /// <summary>
    /// UserId is the primary key, so each user has at most one mapping; UserName defaults to empty.
    /// </summary>
    [Key]
    public long UserId { get; set; }

    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Whether this user counts for per-user metric payout. Default true:
    /// every mapped user counts for payout unless marked otherwise.
    /// </summary>
    public bool IncludeInBonusProgram { get; set; } = true;
}

using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Data;

/// <summary>
/// One row of inBOX — a note added to an order during packing (appears in
/// the "Notatki do zamówienia" section of Raport szczegółów zamówienia).
///
/// SourceLogId = inBOX_LOG.OrderLog_ID and is the deduplication key.
/// </summary>
public record OrderNoteLog
{
    /// <summary>
    /// Local surrogate key only; deduplication goes by SourceLogId, never by Id.
    /// </summary>
    public long Id { get; set; }

    public long OrderId { get; set; }

    /// <summary>
    /// inBOX LOG_USER_ID. Null when the log entry carries no user.
    /// </summary>
    public long? UserId { get; set; }

    /// <summary>
    /// Never null: when no content is set, it defaults to the empty string.
    /// </summary>
    public string NoteContent { get; set; } = string.Empty;

    public DateTime AddedAt { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>OrderLog_ID in inBOX; the dedup key.</summary>
    public long SourceLogId { get; set; }
}

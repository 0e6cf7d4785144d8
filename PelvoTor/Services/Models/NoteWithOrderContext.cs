/*
 * Carries one note with its order id, added time, and the ids and names of the note's user,
 * collector and packer.
 */
namespace PelvoTor.Services.Models;

public record NoteWithOrderContext
{
    public long OrderId { get; set; }
    public string NoteContent { get; set; } = string.Empty;
    public DateTime AddedAt { get; set; }
    public long? NoteUserId { get; set; }
    /// <summary>
    /// The name properties start as fixed placeholder text, so an instance built without names
    /// still has non-empty strings to show.
    /// </summary>
    public string NoteUserName { get; set; } = "System";
    public long? CollectorUserId { get; set; }
    public string CollectorName { get; set; } = "—";
    public long? PackerUserId { get; set; }
    public string PackerName { get; set; } = "—";
}

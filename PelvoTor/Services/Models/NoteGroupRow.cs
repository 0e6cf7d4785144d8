/*
 * Holds one group of notes with its key, an optional user id, a total count and the notes.
 */
namespace PelvoTor.Services.Models;

public record NoteGroupRow
{
    public string GroupKey { get; set; } = string.Empty;
    public long? GroupUserId { get; set; }
    public int TotalNotes { get; set; }
    public List<NoteWithOrderContext> Notes { get; set; } = [];
}

namespace MidaDex.Data;

// Progi retencji ustawione przez admina (jeden wiersz, Id = 1).
public class LogSettings
{
    public int Id { get; set; }
    public int Days { get; set; }
    public long MaxRows { get; set; }
    public long MaxMegabytes { get; set; }
    public DateTime UpdatedAt { get; set; }
}

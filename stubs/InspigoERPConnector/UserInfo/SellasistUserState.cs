// Stand-in for InspigoERPConnector.Shared.UserInfo.SellasistUserState: where the journal reader stopped.
namespace InspigoERPConnector.Shared.UserInfo;

public class SellasistUserState
{
    public int Id { get; set; }
    public DateTime LastJournalDate { get; set; }
    /// <summary>Ids of journal entries already handled, comma-separated.</summary>
    public string? UsedLogs { get; set; }
}

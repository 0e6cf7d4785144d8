// Stand-in for InspigoERPConnector.Shared.Utilities.NotificationService: holds the app-wide alert that the layout shows.
namespace InspigoERPConnector.Shared.Utilities;

public class NotificationService
{
    /// <summary>Bootstrap alert type ("warning", "danger", …).</summary>
    public string? AlertType { get; private set; }
    public string? AlertMessage { get; private set; }

    public void SetAlert(string type, string message)
    {
        AlertType = type;
        AlertMessage = message;
    }
}

// Stand-in for InspigoERPConnector.Shared.Utilities.NotificationService: the app-wide alert shown by the layout.
namespace InspigoERPConnector.Shared.Utilities;

public class NotificationService
{
    /// <summary>Bootstrap alert type ("warning", "danger", …).</summary>
    public string? AlertType { get; private set; }
    public string? AlertMessage { get; private set; }

    public event Action? OnChange;

    public void SetAlert(string type, string message)
    {
        AlertType = type;
        AlertMessage = message;
        OnChange?.Invoke();
    }
}

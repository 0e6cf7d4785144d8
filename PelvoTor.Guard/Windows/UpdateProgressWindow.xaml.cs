using System.Windows;
using System.Windows.Controls;
using PelvoTor.Guard.Services;

namespace PelvoTor.Guard.Windows;

/// <summary>
/// Okno postępu aktualizacji PelvoTor (modalnie przez <see cref="RunAsync"/> albo
/// samodzielnie przez <see cref="RunStandalone"/>). Wyświetla etap + pasek postępu + szczegóły.
/// </summary>
public partial class UpdateProgressWindow : Window
{
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Kod zakończenia (0 = sukces, 1 = błąd) — UpdateWorker go zwraca.</summary>
    public int ExitCode { get; private set; } = 1;

    public UpdateProgressWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Uruchamia pełną aktualizację na tle + pokazuje postęp. Wykonuje się na UI
    /// thread (pracę flow kontroluje po swojemu).
    /// </summary>
    public static async Task<UpdateApplyResult> RunAsync(Window? owner, string downloadUrl, InstallType type)
    {
        var w = new UpdateProgressWindow { Owner = owner };
        // Created on the UI thread, so Progress<T> posts reports back to it and OnProgress may
        // touch the controls.
        var progress = new Progress<UpdateApplier.Progress>(p => w.OnProgress(p));
        UpdateApplyResult? result = null;

        // The work runs on the thread pool, so ShowDialog's message loop keeps the window
        // responsive.
        var task = Task.Run(async () =>
        {
            UpdateApplyResult r;
            try
            {
                r = await UpdateApplier.ApplyAsync(downloadUrl, type, progress, w._cts.Token);
            }
            catch (Exception ex)
            {
                r = UpdateApplyResult.Failure(ex.Message, 0, 0);
            }
            result = r;
            // Invoke is needed because this code runs on a pool thread, not on the window's
            // thread.
            w.Dispatcher.Invoke(() => w.OnFinished(r));
        });

        // Modal — Show+await pattern
        w.ShowDialog();
        // ShowDialog returns when the user closes the window, which may happen before the work
        // ends. Awaiting here keeps result from being read too early.
        try { await task; } catch { /* ignorujemy — UI już powyżej zamknięte */ }
        return result ?? UpdateApplyResult.Failure("Aktualizacja przerwana.", 0, 0);
    }

    /// <summary>Wersja używana w trybie czysto UpdateWorker (Window bez owner i w osobnym thread).</summary>
    public void RunStandalone(string downloadUrl, InstallType type)
    {
        // The work starts only once the window has loaded, and Progress is created on the UI
        // thread at that point. ExitCode stays 1 until the work finishes.
        Loaded += async (_, _) =>
        {
            var progress = new Progress<UpdateApplier.Progress>(OnProgress);
            UpdateApplyResult res;
            try
            {
                res = await UpdateApplier.ApplyAsync(downloadUrl, type, progress, _cts.Token);
            }
            catch (Exception ex)
            {
                res = UpdateApplyResult.Failure(ex.Message, 0, 0);
            }
            OnFinished(res);
            ExitCode = res.Ok ? 0 : 1;
        };
    }

    private void OnProgress(UpdateApplier.Progress p)
    {
        tbStage.Text = p.Stage;
        pbProgress.Value = p.Percent01;
        tbDetail.Text = p.Detail ?? "";
    }

    private void OnFinished(UpdateApplyResult r)
    {
        btnCancel.IsEnabled = false;
        btnClose.IsEnabled = true;
        tbStage.Text = r.Ok ? "✓ Aktualizacja zakończona" : "✗ Błąd aktualizacji";
        tbDetail.Text = r.Message;
        pbProgress.Value = 1.0;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Anulować aktualizację?\nUsługa może być w niespójnym stanie — w razie " +
                "problemów uruchom aktualizację ponownie.",
                "PelvoTor Guard", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // This only requests cancellation. ApplyPrefetchedAsync then starts the payload again
            // if it had already been stopped.
            _cts.Cancel();
            btnCancel.IsEnabled = false;
            tbStage.Text = "Anulowanie...";
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

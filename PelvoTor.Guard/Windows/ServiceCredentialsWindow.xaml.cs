/*
 * Modal dialog that picks how PelvoTor Guard is installed and, for the user-account service mode,
 * collects the account and Windows password. The caller reads SelectedMode, Account and Password
 * after ShowDialog returns true. BtnInstall_Click sets all three together, while Cancel returns
 * false without touching them.
 */
using System.Windows;
using System.Windows.Controls;
using PelvoTor.Guard.Services;

namespace PelvoTor.Guard.Windows;

/// <summary>
/// Wybór trybu uruchamiania PelvoTor Guarda.
///   • Usługa systemowa — zawsze włącz PelvoTor (SYSTEM).
///   • Aplikacja           — PelvoTor tylko gdy jesteś zalogowany.
///   • Usługa jako użytkownik — zawsze włącz PelvoTor, konto użytkownika (wymaga hasła).
/// </summary>
public partial class ServiceCredentialsWindow : Window
{
    /// <summary>Konto użytkownika dla trybów UserService i GuardLauncher (przy usłudze systemowej null).</summary>
    public string? Account { get; private set; }
    /// <summary>Hasło Windows — używane tylko przy trybie UserService.</summary>
    public string? Password { get; private set; }

    /// <summary>Wybrany tryb instalacji.</summary>
    public InstallMode SelectedMode { get; private set; } = InstallMode.LocalSystemService;

    public ServiceCredentialsWindow()
    {
        InitializeComponent();
        // Prefilled with the current user's account, so the user-service option usually needs only
        // the password.
        tbAccount.Text = ServiceInstaller.CurrentUserNTAccount;
        Account = tbAccount.Text;
    }

    private void OptionRadio_Changed(object sender, RoutedEventArgs e)
    {
        // The Changed handler can fire while InitializeComponent is still building the tree,
        // before this panel exists.
        if (pnlUserInputs == null) return;
        bool userOption = rbUserService?.IsChecked == true;
        pnlUserInputs.IsEnabled = userOption;
        if (userOption) pbPassword.Focus();
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        // The options are checked in this order, so any state other than the first two options
        // falls through to UserService and requires a password.
        if (rbGuardLauncher.IsChecked == true)
        {
            SelectedMode = InstallMode.GuardLauncher;
            Account = ServiceInstaller.CurrentUserNTAccount;
            Password = null;
        }
        else if (rbLocalSystem.IsChecked == true)
        {
            SelectedMode = InstallMode.LocalSystemService;
            Account = null;
            Password = null;
        }
        else
        {
            SelectedMode = InstallMode.UserService;
            Account = tbAccount.Text;
            Password = pbPassword.Password;

            // On an empty password the dialog stays open, but SelectedMode, Account and Password
            // have already been overwritten above.
            if (string.IsNullOrEmpty(Password))
            {
                MessageBox.Show(
                    this,
                    "Podaj hasło Windows do konta. Jeśli nie znasz / nie masz hasła — " +
                    "wybierz pierwszą opcję (usługa systemowa, bez hasła).",
                    "PelvoTor Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                pbPassword.Focus();
                return;
            }
        }
        DialogResult = true;
        Close();
    }

    private void BtnModeHelp_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ModeHelpWindow { Owner = this };
        dlg.ShowDialog();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel leaves the properties at their constructor values, or at those set by an earlier
        // Install click that was rejected for an empty password.
        DialogResult = false;
        Close();
    }
}

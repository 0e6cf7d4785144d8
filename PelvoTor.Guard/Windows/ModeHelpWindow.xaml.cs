/*
 * Dialog window that only shows the mode help text and closes on its button.
 */
using System.Windows;

namespace PelvoTor.Guard.Windows;

public partial class ModeHelpWindow : Window
{
    public ModeHelpWindow() => InitializeComponent();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Shows the help window and closes it when its button is clicked.
 */
using System.Windows;

namespace OneDriveSyncFixer;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

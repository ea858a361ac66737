using OneDriveSyncFixer.Core;
using System.Windows;

namespace OneDriveSyncFixer;

/// <summary>
/// Lists the renames about to be made. Nothing is changed here; the caller renames only when
/// Confirmed is true after the dialog closes.
/// </summary>
public partial class FixPreviewWindow : Window
{
    public bool Confirmed { get; private set; }

    public FixPreviewWindow(IReadOnlyList<ScanItem> selected)
    {
        InitializeComponent();
        ChangesGrid.ItemsSource = selected;
        SummaryText.Text = $"{selected.Count:N0} {(selected.Count == 1 ? "item" : "items")} will be renamed on this computer.";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }
}

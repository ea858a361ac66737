/*
 * Runs a WPF window that scans a chosen local folder on a background task, lists the findings in a
 * grid, and applies or undoes renames the user has approved. The scan result is bound either as
 * the full ScanItem objects or, on the free plan, as FreeFindingRow copies that keep only issue
 * type, severity and explanation. BindResultsForLicense makes that choice and is rerun whenever
 * the result or the license state changes. The shared fields _root, _result, _renames and _busy
 * feed UpdateActions, which recomputes the action buttons and the upgrade banner, so handlers call
 * it after changing any of them.
 */
using Microsoft.Win32;
using OneDriveSyncFixer.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace OneDriveSyncFixer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Folder picked in the browse dialog; while null or blank, Scan stays disabled and
    /// StartScanAsync returns at once.
    /// </summary>
    private string? _root;
    /// <summary>
    /// Last finished scan; null before any scan and from the start of each new scan, because
    /// ClearResults runs first.
    /// </summary>
    private ScanResult? _result;
    /// <summary>
    /// Grid view whose Filter is MatchesFilter; search and filter changes refresh it, and it is
    /// null while there are no results.
    /// </summary>
    private ICollectionView? _view;
    /// <summary>
    /// Set only while a scan runs: CancelButton_Click signals it, and StartScanAsync disposes and
    /// nulls it in finally.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Stays null when the rename history fails to load in the constructor, which keeps Fix and
    /// Undo disabled.
    /// </summary>
    private RenameManager? _renames;
    /// <summary>
    /// Set through SetBusy for scans, renames and undo; StartScanAsync refuses to start while it is
    /// true.
    /// </summary>
    private bool _busy;
    private readonly LicenseService _license;
    /// <summary>
    /// Plan used at the previous bind, or null before the first one, so the search box is cleared
    /// only on a real switch between Free and Pro.
    /// </summary>
    private bool? _lastRenderedPro;

    private void BindResultsForLicense()
    {
        var isPro = _license.IsPro;
        // Clear the search when the plan changes so a search on names or locations does not carry over.
        if (_lastRenderedPro.HasValue && _lastRenderedPro.Value != isPro)
        {
            SearchBox.Clear();
        }
        _lastRenderedPro = isPro;
        if (_result is null)
        {
            _view = null;
            ResultsGrid.ItemsSource = null;
        }
        else if (isPro)
        {
            _view = CollectionViewSource.GetDefaultView(_result.Items);
            _view.Filter = MatchesFilter;
            ResultsGrid.ItemsSource = _view;
        }
        else
        {
            // Free tier: no complete paths, names or fix operations in the rendered data.
            _view = CollectionViewSource.GetDefaultView(
                _result.Items.Select(FreeFindingRow.From).ToList());
            // The free projection is a new list on each call, so its default view is new and needs
            // the filter attached again; these rows hold no reference back to their ScanItem.
            _view.Filter = MatchesFilter;
            ResultsGrid.ItemsSource = _view;
        }
        // On the free plan the Fix column is hidden as well, and every FreeFindingRow reports
        // CanAutoFix and SelectedForFix as false.
        FixColumn.Visibility = isPro ? Visibility.Visible : Visibility.Collapsed;
        SearchBox.ToolTip = isPro
            ? "Search file name, path, or issue"
            : "Free searches issue types only; names and locations require Pro";
        ResultsDescriptionText.Text = isPro
            ? "Select eligible files or folders, then review each change. Renaming a folder changes the paths of its contents."
            : "Free preview: issue type and priority only. Unlock Pro for exact file names, locations, and fixes.";
        DetailsText.Text = isPro
            ? "Select a finding to view its explanation and full local path."
            : "Select an issue to read about its type. Exact file names and paths require Pro.";
    }

    public MainWindow()
    {
        _license = App.Licensing;
        InitializeComponent();
        var version = typeof(MainWindow).Assembly.GetName().Version;
        if (version is not null)
        {
            Title = $"OneDrive & SharePoint Sync Fixer · v{version.Major}.{version.Minor}.{version.Build}";
        }
        // A history load failure is only reported, so the window still opens and scanning works
        // with _renames left null.
        try
        {
            _renames = new RenameManager();
        }
        catch (Exception ex)
        {
            AppDialog.Show(this,
                $"The local rename history could not be loaded. Scanning still works, but renaming and Undo are disabled.\n\n{ex.Message}",
                "History unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Labels and binding are set from the stored license state before the window shows; the
        // Loaded handler may change them after an online refresh.
        UpdateLicenseState();
        UpdateActions();
        Loaded += async (_, _) =>
        {
            // An online refresh runs only when licensing is configured and an activation is
            // stored; afterwards the UI is rebuilt because IsPro may have changed, and a failed
            // refresh appears in the status bar, not in a dialog.
            if (!_license.IsConfigured || !_license.HasStoredActivation)
            {
                return;
            }
            var refreshed = await _license.RefreshAsync();
            UpdateLicenseState();
            UpdateActions();
            if (!refreshed.Success)
            {
                StatusText.Text = refreshed.Message;
            }
        };
    }

    private void UpdateLicenseState()
    {
        // Labels follow one order of precedence: stored and activated, then stored but not
        // activated (needs verification), then debug build, then free.
        var active = _license.HasStoredActivation && _license.IsActivated;
        PlanBadgeText.Text = active
            ? "✓ PRO ACTIVATED"
            : _license.HasStoredActivation
                ? "VERIFY REQUIRED"
                : _license.IsDebugBuild
                    ? "DEBUG · PRO TEST"
                    : "FREE";
        CommerceStatusText.Text = active
            ? "PRO ACTIVATED · Local files only · Confirm every rename · No cloud rollback"
            : _license.HasStoredActivation
                ? "LICENSE VERIFICATION REQUIRED · Verify online to restore Pro access"
                : _license.IsDebugBuild
                    ? "DEBUG BUILD · Test access only · Release enforces licensing · Local files only"
                    : "FREE · Scan for free · Unlock Pro for supported fixes and exports · Local files only";
        LicenseButton.Content = active ? "Manage license" : _license.HasStoredActivation ? "Verify license" : _license.IsDebugBuild ? "License & plans" : "Get Pro · $19.99";
        // Rebinding here makes a plan change immediately swap the grid between full items and free
        // rows.
        BindResultsForLicense();
    }

    /// <summary>
    /// Returns true at once on Pro; otherwise it opens the license dialog modally, refreshes the
    /// UI, and returns the plan after the dialog, so callers go on only if the user unlocked Pro
    /// there.
    /// </summary>
    private bool RequirePro()
    {
        if (_license.IsPro)
        {
            return true;
        }
        new LicenseWindow(_license) { Owner = this }.ShowDialog();
        UpdateLicenseState();
        UpdateActions();
        return _license.IsPro;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a local folder to scan",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        _root = dialog.FolderName;
        FolderPathTextBox.Text = _root;
        // Results from the previous folder are dropped because they describe a different root.
        ClearResults();
        StatusText.Text = "Folder selected. Scanning is read-only.";
        UpdateActions();
    }

    /// <summary>
    /// The async void handler is safe to await here because StartScanAsync catches its own
    /// exceptions.
    /// </summary>
    private async void ScanButton_Click(object sender, RoutedEventArgs e) => await StartScanAsync();

    private async Task StartScanAsync()
    {
        // Together with _busy this blocks a second, overlapping scan, including the rescans
        // started after rename and undo.
        if (string.IsNullOrWhiteSpace(_root) || _busy)
        {
            return;
        }
        ClearResults();
        SetBusy(true, scanning: true);
        _scanCancellation = new CancellationTokenSource();
        try
        {
            // The folder is copied into a local so the background lambda reads a fixed value.
            var root = _root;
            // Progress created on the UI thread posts its callbacks back to that thread, so the
            // handler can update controls directly.
            var progress = new Progress<ScanProgress>(p =>
            {
                CheckedCount.Text = p.Checked.ToString("N0");
                IssueCount.Text = p.Issues.ToString("N0");
                SkippedCount.Text = p.Skipped.ToString("N0");
                StatusText.Text = $"Scanning... {p.Checked:N0} local items checked.";
            });
            var result = await Task.Run(() => LocalScanner.Scan(root, _scanCancellation.Token, progress));
            _result = result;
            BindResultsForLicense();
            CheckedCount.Text = _result.Checked.ToString("N0");
            IssueCount.Text = _result.Items.Count.ToString("N0");
            // The fixable count is taken from the full items whatever the plan, so free users also
            // see how many supported renames exist.
            FixableCount.Text = _result.Items.Count(i => i.CanAutoFix).ToString("N0");
            // The skipped tile adds inaccessible items and reparse points together, while the
            // status line reports them separately.
            SkippedCount.Text = (_result.Skipped + _result.LinksSkipped).ToString("N0");
            StatusText.Text = $"Complete: {_result.Checked:N0} checked; {_result.Items.Count:N0} findings; {_result.Skipped:N0} inaccessible and {_result.LinksSkipped:N0} reparse points skipped. Files untouched.";
        }
        catch (OperationCanceledException)
        {
            // Results were already cleared before the scan, so a cancelled scan leaves an empty
            // grid with zero counts.
            StatusText.Text = "Scan cancelled. No files were changed.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Scan failed; no files changed.";
            AppDialog.Show(this, ex.Message, "Scan error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Nulling the source afterwards turns a late Cancel click into a no-op.
            _scanCancellation?.Dispose();
            _scanCancellation = null;
            SetBusy(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => _scanCancellation?.Cancel();

    private void SetBusy(bool busy, bool scanning = false)
    {
        _busy = busy;
        BusyProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BrowseButton.IsEnabled = !busy;
        ScanButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(_root);
        // Cancel is enabled only for scans, because renames and undo run without a cancellation
        // token.
        CancelButton.IsEnabled = busy && scanning;
        SearchBox.IsEnabled = !busy;
        FilterBox.IsEnabled = !busy;
        UpdateActions();
    }

    private void UpdateActions()
    {
        // The Scan button is set again here because UpdateActions is also called on its own,
        // outside SetBusy.
        ScanButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(_root);
        var hasFindings = _result?.Items is { Count: > 0 };
        // Fixing also needs the rename manager, so a failed history load keeps Fix disabled even
        // when findings are fixable.
        var hasFixableFindings = hasFindings && _renames is not null && _result!.Items.Any(i => i.CanAutoFix);
        var isFree = !_license.IsPro;
        // True only in the "needs verification" state: the plan is free but an activation is
        // stored.
        var hasSavedLicense = isFree && _license.HasStoredActivation;
        ExportCsvButton.IsEnabled = !_busy && _result is not null;
        ExportJsonButton.IsEnabled = !_busy && _result is not null;
        // On the free plan the button stays enabled but is relabelled; clicking it goes through
        // RequirePro to the license dialog.
        PreviewFixButton.IsEnabled = !_busy && hasFixableFindings;
        PreviewFixButton.Content = hasFixableFindings && isFree
            ? hasSavedLicense ? "Verify license to fix" : "Unlock fixes · Pro"
            : "Fix selected...";
        PreviewFixButton.ToolTip = hasFixableFindings && isFree
            ? "Open the license screen to unlock supported local rename operations."
            : "Review selected changes before modifying local files.";
        UndoButton.IsEnabled = !_busy && _renames is not null && _renames.HasUndoableBatch;
        // Free rows also enable the button, so a free click can lead to the license dialog.
        ExplorerButton.IsEnabled = !_busy && ResultsGrid.SelectedItem is ScanItem or FreeFindingRow;
        ExplorerButton.Content = isFree ? "Reveal exact path · Pro" : "Show in Explorer";
        UpgradeBanner.Visibility = !_busy && hasFindings && isFree ? Visibility.Visible : Visibility.Collapsed;
        if (hasFindings && isFree)
        {
            var issueCount = _result!.Items.Count;
            var supportedCount = _result.Items.Count(i => i.CanAutoFix);
            // Example: 3 findings, 1 auto-fixable, no stored license gives "3 potential issues
            // found · exact locations locked" and "...offers 1 supported rename candidate."
            UpgradeTitleText.Text = hasSavedLicense
                ? "Your Pro license needs verification"
                : $"{issueCount:N0} potential {(issueCount == 1 ? "issue" : "issues")} found · exact locations locked";
            UpgradeDescriptionText.Text = hasSavedLicense
                ? "Verify your existing license to reveal file names and paths."
                : supportedCount > 0
                    ? $"Pro reveals exact names and locations and offers {supportedCount:N0} supported rename {(supportedCount == 1 ? "candidate" : "candidates")}."
                    : "Pro reveals exact names and locations. Some issues require manual review rather than automatic fixes.";
            UpgradeButton.Content = hasSavedLicense ? "Verify license" : "Reveal locations · $19.99";
        }
    }

    private void ClearResults()
    {
        _result = null;
        _view = null;
        ResultsGrid.ItemsSource = null;
        CheckedCount.Text = "0";
        IssueCount.Text = "0";
        FixableCount.Text = "0";
        SkippedCount.Text = "0";
        // The details text is reset to the plan's placeholder, because the selection it described
        // is gone.
        DetailsText.Text = _license.IsPro
            ? "Select a finding to view its explanation and full local path."
            : "Select an issue to read about its type. Exact file names and paths require Pro.";
        UpdateActions();
    }

    private bool MatchesFilter(object obj)
    {
        // Search text is trimmed, and an empty search matches every row; the controls are
        // null-checked in case filtering runs before they exist.
        var search = SearchBox?.Text?.Trim() ?? "";
        if (obj is FreeFindingRow free)
        {
            // Free preview has redacted names/paths, so searches only match the issue category or severity.
            if (search.Length > 0 && !free.IssueSummary.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !free.Severity.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !free.Kind.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var freeFilter = FilterBox?.SelectedIndex ?? 0;
            // Filter index 1 keeps "Action needed", 2 keeps "Advisory", 3 keeps supported renames,
            // and 0 or any other index keeps everything.
            return freeFilter switch
            {
                1 => free.Severity == "Action needed",
                2 => free.Severity == "Advisory",
                3 => free.HasSupportedRename,
                _ => true
            };
        }
        if (obj is not ScanItem item)
        {
            // Any other object type is hidden from the grid.
            return false;
        }
        if (search.Length > 0 && !item.Name.Contains(search, StringComparison.OrdinalIgnoreCase) &&
            !item.FullPath.Contains(search, StringComparison.OrdinalIgnoreCase) &&
            !item.IssueSummary.Contains(search, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var filter = FilterBox?.SelectedIndex ?? 0;
        return filter switch
        {
            1 => item.Severity == "Action needed",
            2 => item.Severity == "Advisory",
            3 => item.CanAutoFix,
            _ => true
        };
    }

    /// <summary>
    /// Refresh runs MatchesFilter again over every row; with no results bound there is nothing to
    /// refresh.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => _view?.Refresh();

    private void FilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => _view?.Refresh();

    private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A ScanItem shows its full path only while the plan is Pro; otherwise the placeholder
        // text is shown.
        if (ResultsGrid.SelectedItem is ScanItem item && _license.IsPro)
        {
            DetailsText.Text = item.Explanation + "\n" + item.FullPath;
        }
        else if (ResultsGrid.SelectedItem is FreeFindingRow freeRow)
        {
            DetailsText.Text = freeRow.Explanation + "\nExact file/folder name and location are available after activating Pro.";
        }
        else
        {
            DetailsText.Text = _license.IsPro
                ? "Select a finding to view its explanation and full local path."
                : "Select an issue to read about its type. Exact file names and paths require Pro.";
        }
        // Selection changes whether the Explorer button is enabled.
        UpdateActions();
    }

    private void ExplorerButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_license.IsPro)
        {
            // The method returns after the dialog even if Pro was unlocked there, so Explorer
            // opens on a later click.
            RequirePro();
            return;
        }
        if (ResultsGrid.SelectedItem is not ScanItem item)
        {
            return;
        }
        try
        {
            // "/select," makes Explorer open the parent folder with the item highlighted; the
            // quotes keep a path with spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.FullPath + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, ex.Message, "Explorer error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportCsvButton_Click(object sender, RoutedEventArgs e) => SaveReport(json: false);

    private void ExportJsonButton_Click(object sender, RoutedEventArgs e) => SaveReport(json: true);

    private void SaveReport(bool json)
    {
        // Pro is checked before the save dialog appears; the export writes the complete result,
        // not only the rows visible under the current search or filter.
        if (_result is null || !RequirePro())
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Export findings",
            Filter = json ? "JSON (*.json)|*.json" : "CSV (*.csv)|*.csv",
            FileName = json ? "SyncFixer-Report.json" : "SyncFixer-Report.csv",
            AddExtension = true,
            DefaultExt = json ? ".json" : ".csv"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            if (json)
            {
                Reports.ExportJson(_result, dialog.FileName);
            }
            else
            {
                Reports.ExportCsv(_result, dialog.FileName);
            }
            StatusText.Text = "Report saved: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void PreviewFixButton_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null || _renames is null || !RequirePro())
        {
            return;
        }
        // Only items that are both auto-fixable and checked in the Fix column are passed to the
        // preview.
        var selected = _result.Items.Where(i => i.CanAutoFix && i.SelectedForFix).ToList();
        if (selected.Count == 0)
        {
            AppDialog.Show(this,
                "Check one or more items in the Fix column first.\n\nSystem files, links and long-path-only warnings cannot be automatically changed. Folder changes affect every item inside them.",
                "Nothing selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var preview = new FixPreviewWindow(selected) { Owner = this };
        preview.ShowDialog();
        // Closing the preview without confirming changes nothing on disk.
        if (!preview.Confirmed)
        {
            return;
        }

        SetBusy(true);
        StatusText.Text = "Applying explicitly approved local file and folder renames...";
        try
        {
            var manager = _renames;
            // Renames run on a thread pool thread; the manager was captured in a local before the
            // lambda.
            var result = await Task.Run(() => manager.Apply(selected));
            // At most the first 8 messages are shown, while the counts cover the whole batch.
            var shown = string.Join("\n", result.Messages.Take(8));
            AppDialog.Show(this, $"Renamed: {result.Applied}\nSkipped: {result.Skipped}\n\n{shown}\n\nImportant: Check OneDrive sync status and any related links manually.",
                "Rename results", MessageBoxButton.OK, result.Skipped > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, ex.Message, "Rename operation error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
        // The rescan comes after finally because StartScanAsync returns early while _busy is still
        // true; it refreshes the grid with the new names.
        await StartScanAsync();
    }

    private async void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_renames is null || !_renames.HasUndoableBatch || !RequirePro())
        {
            return;
        }
        if (AppDialog.Show(this, "Attempt to restore the file and folder names from the last batch?\n\nThis is not a cloud rollback. It may generate additional sync changes. Changed or missing items may be skipped.", "Confirm best-effort Undo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        SetBusy(true);
        try
        {
            // The undo runs off the UI thread with the same busy lock as a rename.
            var result = await Task.Run(_renames.UndoLastBatch);
            AppDialog.Show(this, $"Restored names: {result.Applied}\nSkipped: {result.Skipped}\n\n" +
                string.Join("\n", result.Messages.Take(8)), "Undo result", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, ex.Message, "Undo error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
        // A rescan runs only when a folder is chosen, since undo can be used without a current
        // root.
        if (!string.IsNullOrWhiteSpace(_root))
        {
            await StartScanAsync();
        }
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        new HelpWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// A grid row for the free plan: name, path length and suggested name are fixed placeholder
    /// strings, and From copies only the type-level fields, so no file name or path reaches the
    /// bound data; HasSupportedRename keeps filter option 3 working.
    /// </summary>
    private sealed class FreeFindingRow
    {
        // Paid fields intentionally unavailable in the Free binding source.
        public string Name => "Locked · Unlock Pro";
        public string PathLength => "Locked";
        public string SuggestedName => "Available in Pro";
        public bool CanAutoFix => false;
        public bool SelectedForFix => false;
        public bool HasSupportedRename { get; init; }
        public static FreeFindingRow From(ScanItem source) => new()
        {
            Severity = source.Severity,
            Kind = source.Kind,
            IssueSummary = source.IssueSummary,
            Explanation = source.Explanation,
            HasSupportedRename = source.CanAutoFix
        };
        public string Severity { get; init; } = "";
        public string Kind { get; init; } = "";
        public string IssueSummary { get; init; } = "";
        public string Explanation { get; init; } = "";
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // After the dialog the UI is rebuilt, since activation or deactivation changes the binding
        // and the labels.
        new LicenseWindow(_license) { Owner = this }.ShowDialog();
        UpdateLicenseState();
        UpdateActions();
    }

    /// <summary>
    /// The upgrade banner opens the same license dialog as the license button.
    /// </summary>
    private void UpgradeButton_Click(object sender, RoutedEventArgs e) => LicenseButton_Click(sender, e);
}

/*
 * Walks a directory tree depth-first and runs every entry through NameRules.Assess, collecting
 * entries with a non-empty summary into a ScanResult as ScanItem rows. Scan uses an explicit stack
 * of folders, descends only into real directories, and counts reparse points and unreadable
 * entries or folders instead of stopping. For flagged plain files it records size and last-write
 * time, which RenameManager.Apply later compares to detect changes. Progress is reported every 250
 * checked entries and once more at the end, and the token is checked before each folder and each
 * entry.
 */
using System.IO;

namespace OneDriveSyncFixer.Core;

public static class LocalScanner
{
    public static ScanResult Scan(string root, CancellationToken cancellationToken = default, IProgress<ScanProgress>? progress = null)
    {
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Selected folder does not exist: " + root);
        // The loop below tests only enumerated entries for links, so the root itself has to be
        // tested here.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The selected root is a junction or symbolic link. Please select a real directory.");

        var result = new ScanResult { Root = root };
        // An explicit stack avoids recursion, so deep trees do not grow the call stack; folders
        // pop in reverse push order.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string current = stack.Pop();
            try
            {
                foreach (string full in Directory.EnumerateFileSystemEntries(current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        FileAttributes attrs = File.GetAttributes(full);
                        bool dir = attrs.HasFlag(FileAttributes.Directory);
                        bool link = attrs.HasFlag(FileAttributes.ReparsePoint);
                        bool system = attrs.HasFlag(FileAttributes.System);
                        // Counts every entry whose attributes could be read, flagged or not.
                        result.Checked++;
                        var assessment = NameRules.Assess(root, full, dir, link, system);
                        // Assess returns an empty summary exactly when no rule matched.
                        if (assessment.Summary.Length > 0)
                        {
                            long? length = null;
                            DateTime? modified = null;
                            // The size and time snapshot is taken only for plain files; a failed
                            // read leaves both null rather than skipping the entry.
                            if (!dir && !link)
                            {
                                try { var fi = new FileInfo(full); length = fi.Length; modified = fi.LastWriteTimeUtc; }
                                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
                            }
                            result.Items.Add(new ScanItem
                            {
                                Name = Path.GetFileName(full),
                                FullPath = full,
                                RelativePath = Path.GetRelativePath(root, full),
                                IsDirectory = dir,
                                Severity = assessment.Severity,
                                IssueSummary = assessment.Summary,
                                Explanation = assessment.Explanation,
                                SuggestedName = assessment.Suggestion,
                                CanAutoFix = assessment.CanAutoFix && (dir || (length != null && modified != null)),
                                OriginalLength = length,
                                OriginalLastWriteUtc = modified
                            });
                        }
                        // Links are counted but never pushed, so junction loops are not followed.
                        if (dir && !link) stack.Push(full);
                        if (link) result.LinksSkipped++;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                    {
                        // An unreadable entry adds one skip and the loop moves on to its next
                        // sibling.
                        result.Skipped++;
                    }
                    // Reports at 250, 500, 750 and so on.
                    if (result.Checked % 250 == 0) progress?.Report(new ScanProgress(result.Checked, result.Items.Count, result.Skipped));
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { result.Skipped++; }
        }
        result.ScannedAtUtc = DateTime.UtcNow;
        // This final report carries totals that are not a multiple of 250.
        progress?.Report(new ScanProgress(result.Checked, result.Items.Count, result.Skipped));
        return result;
    }
}

/// <summary>
/// One flagged entry, fixed after construction except SelectedForFix, which raises PropertyChanged
/// so bound views see selection changes.
/// </summary>
public sealed class ScanItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _selectedForFix;

    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public int PathLength => FullPath.Length;
    public string Kind => IsDirectory ? "Folder" : "File";
    public string Severity { get; init; } = "Advisory";
    public string IssueSummary { get; init; } = "";
    public string Explanation { get; init; } = "";
    public string SuggestedName { get; init; } = "";
    public bool CanAutoFix { get; init; }
    public long? OriginalLength { get; init; }
    public DateTime? OriginalLastWriteUtc { get; init; }
    public bool SelectedForFix
    {
        get => _selectedForFix;
        set
        {
            // The guard keeps the event from firing when the value does not change.
            if (_selectedForFix == value) return;
            _selectedForFix = value;
            OnPropertyChanged();
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
}

/// <summary>
/// Counters and flagged items for one scan; Scan overwrites ScannedAtUtc when the walk ends.
/// </summary>
public sealed class ScanResult
{
    public string Root { get; init; } = "";
    public long Checked { get; set; }
    public long Skipped { get; set; }
    public long LinksSkipped { get; set; }
    public bool Cancelled { get; set; }
    public List<ScanItem> Items { get; } = [];
    public DateTime ScannedAtUtc { get; set; } = DateTime.UtcNow;
}

public sealed record ScanProgress(long Checked, int Issues, long Skipped);

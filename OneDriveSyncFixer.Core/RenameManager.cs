/*
 * Applies approved renames and reverses the most recent batch, keeping a JSON journal of every
 * attempt. Apply re-validates each item against its scan snapshot, writes a Pending record, moves
 * the item, then marks the record Applied or Failed, saving the journal after each change.
 * UndoLastBatch finds the newest record that looks applied, then moves that record's whole batch
 * back in reverse order. The journal is loaded once in the constructor and kept in memory, and
 * every write goes through Save.
 */
using System.IO;
using System.Text.Json;

namespace OneDriveSyncFixer.Core;

/// <summary>
/// One journal entry; State goes from Pending to Applied or Failed, and Applied or Pending later to
/// Undone.
/// </summary>
public sealed class RenameRecord
{
    public string BatchId { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string NewPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public DateTime WhenUtc { get; set; } = DateTime.UtcNow;
    public string State { get; set; } = "Pending";
}

/// <summary>
/// The outcome of a rename or undo batch: how many items were changed, how many were skipped, and
/// one message per skipped item.
/// </summary>
public sealed record OperationResult(int Applied, int Skipped, IReadOnlyList<string> Messages);

public sealed class RenameManager
{
    private readonly string _journalFile;
    private readonly List<RenameRecord> _records;

    public RenameManager(string? historyPath = null)
    {
        _journalFile = historyPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviZo", "OneDriveSyncFixer", "rename-journal.json");
        // A missing file or a JSON null both start an empty journal.
        _records = File.Exists(_journalFile) ? JsonSerializer.Deserialize<List<RenameRecord>>(File.ReadAllText(_journalFile)) ?? [] : [];
    }

    public string JournalFile => _journalFile;
    private static bool Exists(string path, bool isDirectory) => isDirectory ? Directory.Exists(path) : File.Exists(path);
    /// <summary>
    /// Uses the same test as the undo candidate search, so it is true exactly when UndoLastBatch
    /// has something to try; a Pending record qualifies when only the new name exists on disk.
    /// </summary>
    public bool HasUndoableBatch => _records.Any(r => r.State == "Applied" || (r.State == "Pending" && Exists(r.NewPath, r.IsDirectory) && !Exists(r.OriginalPath, r.IsDirectory)));

    public OperationResult Apply(IReadOnlyList<ScanItem> items)
    {
        // One batch id per call groups these renames for undo.
        var errors = new List<string>(); int success = 0, failed = 0; string batch = Guid.NewGuid().ToString("N");
        var requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Longest paths first renames children before their parent, so a child's scanned path is
        // still valid: "C:\a?\b?" goes before "C:\a?".
        foreach (ScanItem item in items.OrderByDescending(i => i.FullPath.Length))
        {
            try
            {
                // Duplicates are detected ignoring case; the second copy is reported as skipped.
                if (!item.CanAutoFix || !requested.Add(item.FullPath)) throw new InvalidOperationException("Not an eligible item or selected twice.");
                string original = item.FullPath;
                string suggested = NameRules.SuggestName(Path.GetFileName(Path.TrimEndingDirectorySeparator(original)));
                // The name is recomputed and must match the scanned suggestion exactly.
                if (suggested.Length == 0 || !string.Equals(suggested, item.SuggestedName, StringComparison.Ordinal)) throw new InvalidOperationException("Suggested name changed; rescan required.");
                string parent = Path.GetDirectoryName(original)!;
                if (string.IsNullOrWhiteSpace(parent)) throw new InvalidOperationException("Cannot rename a drive root.");
                string destination = Path.Combine(parent, suggested);
                if (string.Equals(original, destination, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The suggested name does not change this item.");
                // Checking both files and folders at the destination means a rename never replaces
                // an existing item.
                if (!Exists(original, item.IsDirectory) || File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Original missing or destination already exists.");
                var attrs = File.GetAttributes(original);
                // Attributes are read again because the item may have become a link or system item
                // since the scan.
                if (attrs.HasFlag(FileAttributes.Directory) != item.IsDirectory || attrs.HasFlag(FileAttributes.System) || attrs.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Item type changed or this is a system/reparse-point item. Rescan required.");
                if (!item.IsDirectory)
                {
                    var fi = new FileInfo(original);
                    if (item.OriginalLength != fi.Length || item.OriginalLastWriteUtc != fi.LastWriteTimeUtc)
                        throw new IOException("File changed after scanning; rescan before renaming.");
                }
                var record = new RenameRecord { BatchId = batch, OriginalPath = original, NewPath = destination, IsDirectory = item.IsDirectory, WhenUtc = DateTime.UtcNow, State = "Pending" };
                // The record is saved as Pending before the move, so a crash between the two steps
                // leaves a trace that undo can recognise; a move that throws marks it Failed, which
                // undo leaves alone.
                _records.Add(record); Save();
                // Any move failure marks the record Failed before rethrowing; exception types not
                // listed below leave Apply entirely.
                try { if (item.IsDirectory) Directory.Move(original, destination); else File.Move(original, destination); }
                catch { record.State = "Failed"; Save(); throw; }
                record.State = "Applied"; Save(); success++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
            {
                // Skipped counts every failure, ineligible items included.
                failed++; errors.Add(Path.GetFileName(item.FullPath) + ": " + ex.Message);
            }
        }
        return new OperationResult(success, failed, errors);
    }

    public OperationResult UndoLastBatch()
    {
        var errors = new List<string>(); int success = 0, failed = 0;
        // The last qualifying record in journal order picks the batch.
        RenameRecord? candidate = _records.LastOrDefault(r => r.State == "Applied" || (r.State == "Pending" && Exists(r.NewPath, r.IsDirectory) && !Exists(r.OriginalPath, r.IsDirectory)));
        if (candidate is null) return new OperationResult(0, 0, ["No renames to undo."]);
        // Reverse order restores parents first: undoing "C:\a-" to "C:\a?" makes the child's new
        // path "C:\a?\b-" exist again before it is moved back.
        foreach (RenameRecord r in _records.Where(r => r.BatchId == candidate.BatchId && (r.State == "Applied" || r.State == "Pending")).Reverse())
        {
            try
            {
                // Undo refuses to overwrite anything now sitting at the old name.
                if (!Exists(r.NewPath, r.IsDirectory) || File.Exists(r.OriginalPath) || Directory.Exists(r.OriginalPath)) throw new IOException("Renamed item missing or the old name is already occupied.");
                var attrs = File.GetAttributes(r.NewPath);
                if (attrs.HasFlag(FileAttributes.ReparsePoint) || attrs.HasFlag(FileAttributes.Directory) != r.IsDirectory) throw new IOException("Item type changed or link detected; cannot undo safely.");
                if (r.IsDirectory) Directory.Move(r.NewPath, r.OriginalPath); else File.Move(r.NewPath, r.OriginalPath);
                // Saving per item keeps the journal accurate after a partial undo.
                r.State = "Undone"; Save(); success++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { failed++; errors.Add(Path.GetFileName(r.NewPath) + ": " + ex.Message); }
        }
        return new OperationResult(success, failed, errors);
    }

    /// <summary>
    /// Writes the whole journal to a uniquely named temp file and only then moves it over the
    /// journal, so the journal is replaced only after its full text is written; the finally removes
    /// the temp file if the move did not happen.
    /// </summary>
    private void Save()
    {
        string? directory = Path.GetDirectoryName(_journalFile);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        string temp = _journalFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(_records, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _journalFile, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

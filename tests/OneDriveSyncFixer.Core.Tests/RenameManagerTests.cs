/*
 * Runs RenameManager on real temp folders. A batch is applied, then undone by a second manager
 * that reads the same journal file. An item changed after the scan is skipped. A move that fails
 * after its journal record was saved is left out of undo. An undo with nothing to undo reports
 * that.
 */
namespace OneDriveSyncFixer.Core.Tests;

public class RenameManagerTests
{
    [Fact]
    public void Apply_renames_a_folder_and_its_file_and_a_later_manager_undoes_both()
    {
        using var tree = new TempFolder();
        string journal = Path.Combine(tree.Root, "journal.json");
        string data = Path.Combine(tree.Root, "data");
        // The folder and the file inside it both have bad names, so the scan yields two items, and
        // the file must end up under the renamed folder.
        tree.File(Path.Combine("data", "Bad.", "in:side.txt"));
        var items = LocalScanner.Scan(data).Items;

        OperationResult applied = new RenameManager(journal).Apply(items);

        Assert.Equal((2, 0), (applied.Applied, applied.Skipped));
        Assert.True(File.Exists(Path.Combine(data, "Bad", "in-side.txt")));
        // A new manager on the same journal can still undo, so the batch is kept on disk and not
        // only in memory.
        var later = new RenameManager(journal);
        Assert.True(later.HasUndoableBatch);
        OperationResult undone = later.UndoLastBatch();
        Assert.Equal((2, 0), (undone.Applied, undone.Skipped));
        // Undo restores both old names and leaves no "Bad" folder behind.
        Assert.True(File.Exists(Path.Combine(data, "Bad.", "in:side.txt")));
        Assert.False(Directory.Exists(Path.Combine(data, "Bad")));
        Assert.False(later.HasUndoableBatch);
    }

    [Fact]
    public void Apply_skips_a_file_edited_after_the_scan()
    {
        using var tree = new TempFolder();
        string file = tree.File(Path.Combine("data", "note?.txt"));
        var items = LocalScanner.Scan(Path.Combine(tree.Root, "data")).Items;
        // Writing to the file after the scan changes it, so Apply skips it and asks for a rescan.
        File.WriteAllText(file, "edited later");

        OperationResult result = new RenameManager(Path.Combine(tree.Root, "journal.json")).Apply(items);

        Assert.Equal((0, 1), (result.Applied, result.Skipped));
        Assert.Equal(["note?.txt: File changed after scanning; rescan before renaming."], result.Messages);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void A_move_that_fails_is_left_out_of_its_batch_undo()
    {
        using var tree = new TempFolder();
        string data = Path.Combine(tree.Root, "data");
        tree.File(Path.Combine("data", "note?.txt"));
        tree.File(Path.Combine("data", "x:y.txt"));
        var items = LocalScanner.Scan(data).Items;
        // The journal is first written where "note?.txt" is to go, so that move fails after its record was saved.
        var manager = new RenameManager(Path.Combine(data, "note-.txt"));

        OperationResult applied = manager.Apply(items);
        OperationResult undone = manager.UndoLastBatch();

        // One item moved and one failed; undo reverses only the one that moved, which brings
        // x:y.txt back.
        Assert.Equal((1, 1), (applied.Applied, applied.Skipped));
        Assert.Equal((1, 0), (undone.Applied, undone.Skipped));
        Assert.True(File.Exists(Path.Combine(data, "x:y.txt")));
    }

    [Fact]
    public void Undo_with_nothing_to_undo_says_so()
    {
        using var tree = new TempFolder();
        OperationResult result = new RenameManager(Path.Combine(tree.Root, "journal.json")).UndoLastBatch();
        Assert.Equal((0, 0), (result.Applied, result.Skipped));
        Assert.Equal(["No renames to undo."], result.Messages);
    }
}

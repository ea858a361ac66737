/*
 * Builds small trees and checks what LocalScanner.Scan reports, suggests and counts, and that a
 * missing root throws.
 */
namespace OneDriveSyncFixer.Core.Tests;

public class ScannerTests
{
    [Fact]
    public void Scan_reports_bad_names_at_two_depths_and_skips_links()
    {
        using var tree = new TempFolder();
        tree.File("CON.txt");
        tree.File("fine.txt");
        tree.File(Path.Combine("Projects", "draft."));
        tree.File(Path.Combine("Projects", "notes_vti_.md"));
        tree.File(Path.Combine("Projects", "desktop.ini"));
        tree.File(Path.Combine("Projects", "ok.md"));
        // The link points back at Projects, so entering it would report the same files twice;
        // creating it can need extra rights on Windows.
        Directory.CreateSymbolicLink(Path.Combine(tree.Root, "Shortcut"), Path.Combine(tree.Root, "Projects"));

        ScanResult result = LocalScanner.Scan(tree.Root);

        var byPath = result.Items.ToDictionary(i => i.RelativePath);
        // Only the five flagged entries appear; fine.txt, ok.md and the Projects folder are not
        // findings.
        Assert.Equal(["CON.txt", Path.Combine("Projects", "desktop.ini"), Path.Combine("Projects", "draft."), Path.Combine("Projects", "notes_vti_.md"), "Shortcut"], byPath.Keys.Order());
        Assert.Equal("_CON.txt", byPath["CON.txt"].SuggestedName);
        Assert.Equal("draft", byPath[Path.Combine("Projects", "draft.")].SuggestedName);
        Assert.Equal("notes-vti-.md", byPath[Path.Combine("Projects", "notes_vti_.md")].SuggestedName);
        Assert.True(byPath["CON.txt"].CanAutoFix);
        // desktop.ini is flagged as Action needed but gets no suggestion and no auto-fix.
        var special = byPath[Path.Combine("Projects", "desktop.ini")];
        Assert.Equal(("Action needed", "", false), (special.Severity, special.SuggestedName, special.CanAutoFix));
        Assert.Contains("Reparse point", byPath["Shortcut"].IssueSummary);
        Assert.False(byPath["Shortcut"].CanAutoFix);
        // A Checked count of 8 matches the six files plus Projects and the link; the link is
        // counted once in LinksSkipped and is not entered.
        Assert.Equal((1L, 8L, 0L), (result.LinksSkipped, result.Checked, result.Skipped));
        Assert.Equal(tree.Root, result.Root);
    }

    [Fact]
    public void Scan_of_a_missing_root_throws()
    {
        // A random GUID folder name under temp makes sure the root does not exist.
        Assert.Throws<DirectoryNotFoundException>(() => LocalScanner.Scan(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
    }
}

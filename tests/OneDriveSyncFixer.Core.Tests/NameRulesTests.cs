/*
 * Checks NameRules against literal names and the exact results expected.
 */
namespace OneDriveSyncFixer.Core.Tests;

public class NameRulesTests
{
    [Fact]
    public void SuggestName_trims_trailing_dots_and_spaces_and_breaks_device_names()
    {
        // Trailing dots and spaces are cut, ":" and "?" become "-", a leading space goes, "nul"
        // gets "_" even before two extensions, and a name of only dots and spaces suggests "".
        Assert.Equal("a", NameRules.SuggestName("a. ."));
        Assert.Equal("re-port-.txt", NameRules.SuggestName(" re:port?.txt"));
        Assert.Equal("_nul.tar.gz", NameRules.SuggestName("nul.tar.gz"));
        Assert.Equal("", NameRules.SuggestName(" . "));
    }

    [Fact]
    public void Assess_gives_special_names_no_suggestion_and_keeps_long_paths_advisory()
    {
        string root = Path.Combine(Path.GetTempPath(), "root");
        // This name is flagged, but it gets no suggestion and so cannot be fixed automatically.
        var special = NameRules.Assess(root, Path.Combine(root, "~$bad:name.docx"), false, false, false);
        Assert.Equal(("Action needed", "", false), (special.Severity, special.Suggestion, special.CanAutoFix));

        // A 250-character folder makes the path long enough to be reported, but only as Advisory
        // and with no rename.
        var longPath = NameRules.Assess(root, Path.Combine(root, new string('d', 250), "file.txt"), false, false, false);
        Assert.Equal(("Long local Windows path", "Advisory", "", false), (longPath.Summary, longPath.Severity, longPath.Suggestion, longPath.CanAutoFix));
    }
}

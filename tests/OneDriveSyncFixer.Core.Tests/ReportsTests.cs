/*
 * Exports one scan to CSV and JSON and checks both files against the scan result.
 */
using System.Text.Json;

namespace OneDriveSyncFixer.Core.Tests;

public class ReportsTests
{
    [Fact]
    public void Exports_write_every_finding_quoted_and_defused()
    {
        using var tree = new TempFolder();
        // The first name starts with "=" and the second holds quotes; fine.txt is not a finding,
        // so the CSV has the header and two rows.
        tree.File(Path.Combine("data", "=1+1."));
        tree.File(Path.Combine("data", "say \"hi\".txt"));
        tree.File(Path.Combine("data", "fine.txt"));
        ScanResult result = LocalScanner.Scan(Path.Combine(tree.Root, "data"));
        string csv = Path.Combine(tree.Root, "report.csv");
        string json = Path.Combine(tree.Root, "report.json");

        Reports.ExportCsv(result, csv);
        Reports.ExportJson(result, json);

        string[] lines = File.ReadAllLines(csv);
        Assert.Equal("Severity,Kind,Name,Issues,Path Length,Relative Path,Full Local Path,Proposed Rename,Auto Fix Available", lines[0]);
        Assert.Equal(3, lines.Length);
        // Every field is quoted, and a name starting with "=" gets a "'" prefix so it is not read
        // as a formula.
        Assert.Contains(lines, l => l.StartsWith("\"Action needed\",\"File\",\"'=1+1.\",", StringComparison.Ordinal));
        Assert.Contains(lines, l => l.Contains(",\"say \"\"hi\"\".txt\",", StringComparison.Ordinal));
        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        // The JSON must list the same names in the same order as the scan.
        var names = doc.RootElement.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("Name").GetString());
        Assert.Equal(result.Items.Select(i => i.Name), names);
    }
}

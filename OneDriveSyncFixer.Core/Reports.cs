/*
 * Writes a ScanResult to disk as CSV or JSON. ExportCsv emits one quoted row per item through
 * Escape; ExportJson serialises a header of scan totals plus a projection of each item that leaves
 * out the file snapshot fields.
 */
using System.Text;
using System.Text.Json;

namespace OneDriveSyncFixer.Core;

public static class Reports
{
    public static void ExportCsv(ScanResult result, string file)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Severity,Kind,Name,Issues,Path Length,Relative Path,Full Local Path,Proposed Rename,Auto Fix Available");
        foreach (var item in result.Items)
            sb.AppendLine(string.Join(",", [Escape(item.Severity), Escape(item.Kind), Escape(item.Name), Escape(item.IssueSummary), item.PathLength.ToString(System.Globalization.CultureInfo.InvariantCulture), Escape(item.RelativePath), Escape(item.FullPath), Escape(item.SuggestedName), Escape(item.CanAutoFix ? "Yes" : "No")]));
        // The CSV gets a UTF-8 byte-order mark; the JSON below is written without one.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
    }
    public static void ExportJson(ScanResult result, string file)
    {
        // Anonymous member names are serialised as written, so the count appears as "checked_".
        var doc = new { product = "OneDrive & SharePoint Sync Fixer", version = "1.0.0", exportedAtUtc = DateTime.UtcNow, root = result.Root, checked_ = result.Checked, skipped = result.Skipped, linksSkipped = result.LinksSkipped, scannedAtUtc = result.ScannedAtUtc, limitations = "Local folder heuristic scan only. Cloud library paths and remote sync status are not inspected.", items = result.Items.Select(i => new { i.Name, i.Kind, i.Severity, i.IssueSummary, i.Explanation, i.PathLength, i.RelativePath, i.FullPath, i.SuggestedName, i.CanAutoFix }) };
        File.WriteAllText(file, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }
    /// <summary>
    /// A value whose first character after spaces, tabs or line breaks is =, +, - or @ gets a
    /// leading apostrophe so spreadsheets do not read it as a formula, e.g. "-vti-x" becomes
    /// "'-vti-x"; quotes are then doubled and the value wrapped in quotes.
    /// </summary>
    private static string Escape(string value) { if ("=+-@".Contains(value.TrimStart(' ', '\t', '\r', '\n').FirstOrDefault())) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}

/*
 * Judges one file or folder name against sync naming rules and, where a rename can fix it,
 * proposes one. Assess gathers a problem label and an explanation per matching rule, then uses
 * three flags to decide severity and whether SuggestName may be offered. SuggestName rebuilds a
 * name by replacing bad characters, neutralising the _vti_ token, trimming edges and escaping
 * device names, and IsReservedDeviceName is shared by both steps.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace OneDriveSyncFixer.Core;

public static class NameRules
{
    private static readonly char[] CloudInvalidChars = ['"', '*', ':', '<', '>', '?', '/', '\\', '|'];
    private static readonly Regex VtiToken = new("_vti_", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static (string Summary, string Explanation, string Severity, string Suggestion, bool CanAutoFix) Assess(
        string root, string fullPath, bool isDirectory, bool isReparsePoint, bool isSystemFile)
    {
        // Trimming a trailing separator lets a folder path ending in a separator still yield its
        // last component.
        string name = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar));
        var problems = new List<string>();
        var explanations = new List<string>();
        bool autoRisk = false;
        // autoRisk marks problems a rename can cure; noSafeAutoFix and strongConflict veto any
        // suggestion.
        bool noSafeAutoFix = isReparsePoint || isSystemFile;
        bool strongConflict = false;

        if (name.IndexOfAny(CloudInvalidChars) >= 0)
        {
            problems.Add("Unsupported characters");
            explanations.Add("OneDrive/SharePoint disallow the characters: \" * : < > ? / \\ |.");
            autoRisk = true;
        }
        if (name.StartsWith(' ') || name.EndsWith(' ') || name.EndsWith('.'))
        {
            problems.Add("Leading/trailing space or dot");
            explanations.Add("Leading or trailing spaces are unsupported; trailing dots may also cause Windows compatibility issues.");
            autoRisk = true;
        }
        if (VtiToken.IsMatch(name))
        {
            problems.Add("Reserved _vti_ sequence");
            explanations.Add("_vti_ is not permitted anywhere in an item name. For folders, rename approval moves all contents under the new folder path.");
            autoRisk = true;
        }
        if (IsReservedDeviceName(name))
        {
            problems.Add("Reserved Windows name");
            explanations.Add("The filename uses a reserved Windows device name.");
            autoRisk = true;
        }
        if (name.Equals(".lock", StringComparison.OrdinalIgnoreCase) || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || name.StartsWith("~$", StringComparison.Ordinal))
        {
            problems.Add("Special/temporary name");
            explanations.Add("This name is blocked or treated specially by OneDrive. It may be a system or an Office lock file; automatic renaming is intentionally disabled.");
            strongConflict = true;
            noSafeAutoFix = true;
        }
        if (name.Length > 255)
        {
            problems.Add("Filename over 255 characters");
            explanations.Add("The filename itself exceeds the usual Windows component limit. Rename manually with a suitable shorter name.");
            noSafeAutoFix = true;
        }
        // The path-length checks set no flag, so on their own they give an Advisory with no
        // suggestion.
        if (fullPath.Length >= 260)
        {
            problems.Add("Long local Windows path");
            explanations.Add("Some desktop applications may struggle with local paths of 260+ characters. This does not prove the OneDrive cloud path exceeds its separate 400-character limit.");
        }
        string relative = Path.GetRelativePath(root, fullPath);
        // 380 leaves 20 characters for the library prefix under the 400 limit quoted in the
        // message.
        if (relative.Length >= 380)
        {
            problems.Add("Long relative path (cloud risk)");
            explanations.Add("The cloud-relative path plus the unknown SharePoint/OneDrive library prefix may exceed the 400-character decoded cloud path limit. Actual cloud URL was not inspected.");
        }
        if (isReparsePoint)
        {
            problems.Add("Reparse point / placeholder");
            explanations.Add("Directory reparse points are not traversed; these can include junctions, links or some cloud placeholders. This scan may therefore be incomplete.");
            noSafeAutoFix = true;
        }

        // All-empty output tells LocalScanner the entry is clean.
        if (problems.Count == 0) return ("", "", "", "", false);
        string suggestion = "";
        if (autoRisk && !noSafeAutoFix && !strongConflict)
        {
            suggestion = SuggestName(name);
            // A suggestion is dropped if it leaves the name unchanged (compared ignoring case), is
            // blank, or exceeds 255 characters.
            if (string.Equals(suggestion, name, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(suggestion) || suggestion.Length > 255) suggestion = "";
        }
        bool autoFix = !string.IsNullOrEmpty(suggestion) && !noSafeAutoFix;
        // For example, desktop.ini gives "Action needed" with no suggestion, while a 270-character
        // path alone gives "Advisory".
        string severity = autoRisk || strongConflict || name.Length > 255 ? "Action needed" : "Advisory";
        return (string.Join("; ", problems), string.Join(" ", explanations), severity, suggestion, autoFix);
    }

    /// <summary>
    /// Example: "re:port?.txt " becomes "re-port-.txt": both bad characters turn into '-', then the
    /// trailing space is trimmed.
    /// </summary>
    public static string SuggestName(string original)
    {
        var sb = new StringBuilder(original.Length);
        foreach (char c in original)
            sb.Append(CloudInvalidChars.Contains(c) || char.IsControl(c) ? '-' : c);
        // The regex ignores case, so "_VTI_" also becomes "-vti-".
        string name = VtiToken.Replace(sb.ToString(), "-vti-");
        // Trailing dots and spaces are trimmed together, so "a. ." becomes "a" instead of "a.".
        name = name.Trim(' ').TrimEnd('.', ' ');
        if (name.Length == 0) return "";
        // "CON.txt" becomes "_CON.txt", whose base "_CON" is no longer reserved.
        if (IsReservedDeviceName(name)) name = "_" + name;
        if (name.Length > 255) return "";
        return name;
    }

    public static bool IsReservedDeviceName(string name)
    {
        // Only the part before the first dot counts, trimmed and uppercased: "com1 .log" gives
        // "COM1", which matches because any ASCII digit is accepted after COM or LPT.
        string upper = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (upper is "CON" or "PRN" or "AUX" or "NUL") return true;
        if (upper.Length is 4 && char.IsAsciiDigit(upper[3]) && (upper.StartsWith("COM", StringComparison.Ordinal) || upper.StartsWith("LPT", StringComparison.Ordinal))) return true;
        return false;
    }
}

using System.Text.RegularExpressions;

namespace SymposiumAI;

/// <summary>Files attached to messages, kept in the attachments folder and linked as <c>attachments/FILE</c>.</summary>
public static class Attachments
{
    public enum Kind { Picture, Pdf, Text }

    // Pictures are re-encoded as JPEG before they are sent, so any format the system decodes will do.
    static readonly string[] Pictures = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".tiff", ".tif", ".bmp"];
    static readonly string[] Texts = [".txt", ".md", ".csv", ".tsv", ".json", ".xml", ".yaml", ".yml", ".html", ".htm", ".log",
        ".py", ".js", ".swift", ".c", ".h", ".sh"];

    /// <summary>Extensions the AIs can read, with the dot.</summary>
    public static IEnumerable<string> Accepted { get; } = [.. Pictures, ".pdf", .. Texts];

    public static Kind Of(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        var e when Pictures.Contains(e) => Kind.Picture,
        ".pdf" => Kind.Pdf,
        _ => Kind.Text,
    };

    /// <summary>A file-system-safe version of a name, extension kept. It goes into a link as it is
    /// (<c>attachments/FILE</c>, which ends at a space or a bracket), so spaces and brackets become dashes too.</summary>
    public static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars().Concat(@"/\:()[]<>""*?|#%").ToHashSet();
        var safe = new string(name.Trim().Select(c => bad.Contains(c) || char.IsControl(c) || char.IsWhiteSpace(c) ? '-' : c).ToArray());
        var stem = Path.GetFileNameWithoutExtension(safe).TrimStart('.');
        return (stem.Length == 0 ? "file" : stem) + Path.GetExtension(safe);
    }

    /// <summary>A file link as Attach.Compose writes it, <c>[📎 NAME](attachments/FILE)</c>: group 1 NAME, group 2 FILE.</summary>
    public static Regex FileLink { get; } = new(@"\[📎 ([^\]]*)\]\(attachments/([^)\s]+)\)", RegexOptions.Compiled);
}

using System.Text.RegularExpressions;

namespace SymposiumAI;

/// <summary>Files attached to messages, kept in the attachments folder and linked as <c>attachments/FILE</c>.</summary>
public static class Attachments
{
    public enum Kind { Picture, Pdf, Text }

    static readonly string[] Pictures = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif"];
    static readonly string[] Texts = [".txt", ".md", ".csv", ".json", ".xml", ".html", ".htm"];

    /// <summary>Extensions the AIs can read, with the dot.</summary>
    public static IEnumerable<string> Accepted { get; } = [.. Pictures, ".pdf", .. Texts];

    public static Kind Of(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        var e when Pictures.Contains(e) => Kind.Picture,
        ".pdf" => Kind.Pdf,
        _ => Kind.Text,
    };

    /// <summary>A file-system-safe version of a name, extension kept.</summary>
    public static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':']).ToHashSet();
        var safe = new string(name.Trim().Select(c => bad.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).TrimStart('.');
        return safe.Length == 0 ? "file" : safe;
    }

    /// <summary>A file link as Attach.Compose writes it, <c>[📎 NAME](attachments/FILE)</c>: group 1 NAME, group 2 FILE.</summary>
    public static Regex FileLink { get; } = new(@"\[📎 ([^\]]*)\]\(attachments/([^)\s]+)\)", RegexOptions.Compiled);
}

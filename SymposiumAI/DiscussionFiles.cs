using System.Text.RegularExpressions;

namespace SymposiumAI;

/// <summary>Saved discussions as files, and their text.</summary>
public static class DiscussionFiles
{
    /// <summary>Plain text of a message: its Markdown marks taken away (heading and quote marks, code fences, table
    /// rules and pipes, emphasis and code marks); a link keeps its text, with its address after it in brackets.
    /// Code keeps its text as written.</summary>
    public static string Plain(string markdown)
    {
        var lines = new List<string>();
        bool code = false;
        foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (Regex.IsMatch(raw, @"^\s*(```|~~~)")) { code = !code; continue; }
            if (code) { lines.Add(raw); continue; }
            if (Regex.IsMatch(raw, @"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)+\|?\s*$")) continue;
            var line = Regex.Replace(raw, @"^(\s*>\s?)+|^\s{0,3}#{1,6}\s+", "");
            if (line.TrimStart().StartsWith('|')) line = string.Join("\t", line.Trim().Trim('|').Split('|').Select(c => c.Trim()));
            // Inline code (the odd parts) is kept as it is, without its backticks.
            lines.Add(string.Concat(Regex.Split(line, "(`[^`]+`)").Select((part, i) => i % 2 == 1 ? part.Trim('`') : Inline(part))));
        }
        return string.Join("\n", lines);

        static string Inline(string text)
        {
            text = Regex.Replace(text, @"!\[([^\]]*)\]\([^)]*\)", "$1");
            text = Regex.Replace(text, @"\[([^\]]+)\]\(([^)\s]+)[^)]*\)",
                m => m.Groups[1].Value == m.Groups[2].Value ? m.Groups[1].Value : $"{m.Groups[1].Value} ({m.Groups[2].Value})");
            text = Regex.Replace(text, @"(\*\*|__|~~)(?=\S)(.+?)(?<=\S)\1", "$2");
            return Regex.Replace(text, @"(?<![\w*])([*_])(?=\S)(.+?)(?<=\S)\1(?![\w*])", "$2");
        }
    }

    /// <summary>A character a discussion's name can't hold: / \ : or a control character.</summary>
    public static Regex NotInName { get; } = new(@"[/\\:\p{C}]");

    /// <summary>Null when <paramref name="name"/> (trimmed) can be the discussion's new name; otherwise the problem:
    /// empty, a character a file name can't hold, or the name of another discussion in <paramref name="folder"/>
    /// (ignoring case, as the Mac's disk does).</summary>
    public static string? NameProblem(string name, string folder, string currentFile)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Give it a name.";
        if (NotInName.IsMatch(name) || name.StartsWith('.'))
            return "A name can't hold / \\ or : nor start with a dot.";
        var taken = Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.json").Any(f =>
            !string.Equals(f, currentFile, StringComparison.Ordinal)
            && string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        return taken ? $"Another discussion is called \"{name}\"." : null;
    }

    /// <summary>Null: <paramref name="query"/> is in neither the title nor the text (ignoring case); "": only the title
    /// has it; otherwise a one-line snippet of the text around it, cut at words, with "…" where it was cut.</summary>
    public static string? Find(string title, string all, string query)
    {
        int at = (all ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return (title ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ? "" : null;
        int from = Math.Max(0, at - 40), to = Math.Min(all!.Length, at + query.Length + 80);
        if (from > 0 && all.IndexOf(' ', from, at - from) is >= 0 and var s) from = s + 1;
        if (to < all.Length && all.LastIndexOf(' ', to - 1, to - at - query.Length) is > 0 and var e) to = e;
        var snippet = Regex.Replace(all[from..to], @"\s+", " ").Trim();
        return (from > 0 ? "…" : "") + snippet + (to < all.Length ? "…" : "");
    }
}

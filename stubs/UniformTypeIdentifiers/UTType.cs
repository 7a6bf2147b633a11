// Stand-in for Apple's UniformTypeIdentifiers (not available on Linux): only the members ZenrilioAI calls.
// The system's common types, their filename extensions and what each conforms to.
using Foundation;

namespace UniformTypeIdentifiers;

public class UTType : NSObject
{
    // identifier, parent types, extensions (the first is the preferred one)
    static readonly (string Id, string[] Parents, string[] Extensions)[] Known =
    [
        ("public.item", [], []),
        ("public.content", [], []),
        ("public.data", ["public.item"], []),
        ("public.composite-content", ["public.content"], []),
        ("public.url", ["public.data"], []),
        ("public.file-url", ["public.url"], []),
        ("public.text", ["public.data", "public.content"], []),
        ("public.plain-text", ["public.text"], ["txt", "text"]),
        ("public.utf8-plain-text", ["public.plain-text"], []),
        ("public.source-code", ["public.plain-text"], []),
        ("public.comma-separated-values-text", ["public.delimited-values-text"], ["csv"]),
        ("public.delimited-values-text", ["public.text"], []),
        ("public.tab-separated-values-text", ["public.delimited-values-text"], ["tsv"]),
        ("public.json", ["public.text"], ["json"]),
        ("public.xml", ["public.text"], ["xml"]),
        ("public.yaml", ["public.text"], ["yaml", "yml"]),
        ("public.html", ["public.text"], ["html", "htm"]),
        ("public.rtf", ["public.text"], ["rtf"]),
        ("net.daringfireball.markdown", ["public.plain-text"], ["md", "markdown"]),
        ("public.log", ["public.plain-text"], ["log"]),
        ("public.python-script", ["public.source-code"], ["py"]),
        ("com.netscape.javascript-source", ["public.source-code"], ["js"]),
        ("public.swift-source", ["public.source-code"], ["swift"]),
        ("public.c-source", ["public.source-code"], ["c"]),
        ("public.c-header", ["public.source-code"], ["h"]),
        ("public.shell-script", ["public.source-code"], ["sh"]),
        ("com.adobe.pdf", ["public.data", "public.composite-content"], ["pdf"]),
        ("public.image", ["public.data", "public.content"], []),
        ("public.jpeg", ["public.image"], ["jpeg", "jpg", "jpe"]),
        ("public.png", ["public.image"], ["png"]),
        ("com.compuserve.gif", ["public.image"], ["gif"]),
        ("public.tiff", ["public.image"], ["tiff", "tif"]),
        ("com.microsoft.bmp", ["public.image"], ["bmp"]),
        ("public.heic", ["public.heif-standard"], ["heic"]),
        ("public.heif", ["public.heif-standard"], ["heif"]),
        ("public.heif-standard", ["public.image"], []),
        ("org.webmproject.webp", ["public.image"], ["webp"]),
        ("public.svg-image", ["public.image", "public.xml"], ["svg"]),
        ("com.microsoft.ico", ["public.image"], ["ico"]),
        ("public.audiovisual-content", ["public.data", "public.content"], []),
        ("public.movie", ["public.audiovisual-content"], []),
        ("com.apple.quicktime-movie", ["public.movie"], ["mov"]),
        ("public.mpeg-4", ["public.movie"], ["mp4"]),
        ("public.audio", ["public.audiovisual-content"], []),
        ("public.mp3", ["public.audio"], ["mp3"]),
        ("public.archive", ["public.data"], []),
        ("public.zip-archive", ["public.archive"], ["zip"]),
        ("org.openxmlformats.openxml", ["public.zip-archive"], []),
        ("org.openxmlformats.wordprocessingml.document", ["org.openxmlformats.openxml", "public.composite-content"], ["docx"]),
        ("org.openxmlformats.spreadsheetml.sheet", ["org.openxmlformats.openxml", "public.composite-content"], ["xlsx"]),
        ("org.openxmlformats.presentationml.presentation", ["org.openxmlformats.openxml", "public.composite-content"], ["pptx"]),
        ("com.microsoft.word.doc", ["public.data", "public.composite-content"], ["doc"]),
        ("com.microsoft.excel.xls", ["public.data", "public.composite-content"], ["xls"]),
        ("com.microsoft.powerpoint.ppt", ["public.data", "public.composite-content"], ["ppt"]),
        ("org.oasis-open.opendocument.text", ["public.zip-archive", "public.composite-content"], ["odt"]),
        ("public.epub", ["public.zip-archive", "public.composite-content"], ["epub"]),
    ];

    static readonly Dictionary<string, (string Id, string[] Parents, string[] Extensions)> ById =
        Known.ToDictionary(k => k.Id, StringComparer.OrdinalIgnoreCase);

    UTType(string identifier) => Identifier = identifier;

    public string Identifier { get; }
    /// <summary>
    /// A dynamic type made by CreateFromExtension gets null here, since its extension is not kept;
    /// Apple's dynamic types report the extension they were made from.
    /// </summary>
    public string? PreferredFilenameExtension => ById.TryGetValue(Identifier, out var k) && k.Extensions.Length > 0 ? k.Extensions[0] : null;

    /// <summary>
    /// Only identifiers in the table above, or ones starting with "dyn.", give a type; any other
    /// type the system declares gives null here, unlike on Apple's systems.
    /// </summary>
    public static UTType? CreateFromIdentifier(string identifier) =>
        ById.TryGetValue(identifier, out var k) ? new UTType(k.Id)
        : identifier.StartsWith("dyn.", StringComparison.Ordinal) ? new UTType(identifier) : null;

    /// <summary>The known type of an extension; an unknown one gets a dynamic type that is only data, as on Apple's systems.</summary>
    public static UTType? CreateFromExtension(string filenameExtension)
    {
        if (string.IsNullOrEmpty(filenameExtension) || filenameExtension.Contains('.') || filenameExtension.Contains('/')) return null;
        var ext = filenameExtension.ToLowerInvariant();
        var known = Known.FirstOrDefault(k => k.Extensions.Contains(ext)).Id;
        // The dynamic identifier is the prefix plus the lower-cased extension as plain text, so
        // "ABC" gives "dyn.ext.abc"; Apple encodes its dynamic identifiers, so these will not
        // match ones from a real system.
        return new UTType(known ?? "dyn.ext." + ext);
    }

    public bool ConformsTo(UTType type) => Conforms(Identifier, type.Identifier);

    /// <summary>Whether a type is the other or descends from it through its parents.</summary>
    public static bool Conforms(string type, string to)
    {
        if (type.Equals(to, StringComparison.OrdinalIgnoreCase)) return true;
        if (type.StartsWith("dyn.", StringComparison.Ordinal)) return Conforms("public.data", to);
        return ById.TryGetValue(type, out var k) && k.Parents.Any(p => Conforms(p, to));
    }

    public override bool Equals(object? obj) => obj is UTType t && t.Identifier.Equals(Identifier, StringComparison.OrdinalIgnoreCase);
    public override int GetHashCode() => Identifier.ToLowerInvariant().GetHashCode();
}

public static class UTTypes
{
    public static UTType FileUrl { get; } = UTType.CreateFromIdentifier("public.file-url")!;
    public static UTType PlainText { get; } = UTType.CreateFromIdentifier("public.plain-text")!;
    public static UTType Image { get; } = UTType.CreateFromIdentifier("public.image")!;
    public static UTType Pdf { get; } = UTType.CreateFromIdentifier("com.adobe.pdf")!;
}

// Stand-in for the AI companies' servers, continued: what a request carried besides words (pictures and documents, each
// where its company's API takes it), said at the end of the reply.
using System.Text.Json;
using SkiaSharp;

namespace Stubs.Server;

public sealed partial class AiServer
{
    /// <summary>" Received: …" naming each picture (its media type, and the format and size its bytes decode to) and
    /// document (media type, name, size) in the request, in order; "" when there is none.</summary>
    static string Received(Api api, JsonElement r)
    {
        var got = Blobs(api, r).Select(b =>
        {
            var bytes = Convert.FromBase64String(b.Data);
            using var codec = SKCodec.Create(new SKMemoryStream(bytes));
            var what = codec is null ? $"{bytes.Length} bytes" : $"{codec.EncodedFormat.ToString().ToUpperInvariant()} {codec.Info.Width}×{codec.Info.Height}";
            return $"{b.Type}{(string.IsNullOrEmpty(b.Name) ? "" : " " + b.Name)} ({what})";
        }).ToList();
        return got.Count == 0 ? "" : $" Received: {string.Join("; ", got)}.";
    }

    /// <summary>Base64 parts as each API takes them: Anthropic's image and document blocks, OpenAI's image_url and file
    /// parts (data URLs), Gemini's inlineData.</summary>
    static IEnumerable<(string Type, string Data, string? Name)> Blobs(Api api, JsonElement r) => api.Shape switch
    {
        Shape.Anthropic => Items(r, "messages").SelectMany(m => Items(m, "content"))
            .Where(p => Str(p, "type") is "image" or "document" && p.TryGetProperty("source", out var s) && Str(s, "type") == "base64")
            .Select(p => (Str(p.GetProperty("source"), "media_type") ?? "?", Str(p.GetProperty("source"), "data") ?? "", (string?)null)),
        Shape.Gemini => Items(r, "contents").SelectMany(c => Items(c, "parts"))
            .Where(p => p.TryGetProperty("inlineData", out _))
            .Select(p => (Str(p.GetProperty("inlineData"), "mimeType") ?? "?", Str(p.GetProperty("inlineData"), "data") ?? "", (string?)null)),
        _ => Items(r, "messages").SelectMany(m => Items(m, "content")).Select(p => Str(p, "type") switch
            {
                "image_url" when p.TryGetProperty("image_url", out var i) => (Str(i, "url"), (string?)null),
                "file" when p.TryGetProperty("file", out var f) => (Str(f, "file_data"), Str(f, "filename")),
                _ => (null, null),
            })
            .Where(u => u.Item1?.StartsWith("data:", StringComparison.Ordinal) == true && u.Item1.Contains(";base64,"))
            .Select(u => (u.Item1![5..u.Item1.IndexOf(';')], u.Item1[(u.Item1.IndexOf(";base64,") + 8)..], u.Item2)),
    };
}

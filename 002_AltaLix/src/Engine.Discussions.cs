using System.Text.Json;

namespace AltaLix;

// Saved and deleted discussions. Every string? result: null = it worked, otherwise the reason to show.
public static partial class Engine
{
    /// <summary>One saved discussion in the Discussions list.</summary>
    public sealed record SavedItem(string File, string Title, DateTime At, int Messages, string All);

    public static event Action? DeletedChanged;

    static string DeletedFolder => Path.Combine(AppData.Folder, "Deleted");

    /// <summary>Writes the open discussion to disk now.</summary>
    public static void SaveNow() => throw new NotImplementedException();

    /// <summary>Every saved discussion, newest first.</summary>
    public static IReadOnlyList<SavedItem> SavedDiscussions() =>
        Directory.Exists(DiscussionsFolder)
            ? Directory.GetFiles(DiscussionsFolder, "*.json").Select(Saved).OrderByDescending(i => i.At).ToList()
            : [];

    // Title from the file name; the message count and searchable text from its "Messages" list.
    static SavedItem Saved(string file)
    {
        var title = Path.GetFileNameWithoutExtension(file);
        var texts = new List<string>();
        try
        {
            using var json = JsonDocument.Parse(System.IO.File.ReadAllBytes(file));
            if (json.RootElement.TryGetProperty("Messages", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var m in list.EnumerateArray())
                    texts.Add(m.TryGetProperty("Text", out var t) ? t.GetString() ?? "" : "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new(file, title, System.IO.File.GetLastWriteTime(file), texts.Count, string.Join("\n", texts));
    }

    public static string? Reopen(string file) => throw new NotImplementedException();
    public static string? Rename(string file, string newName) => throw new NotImplementedException();
    /// <summary>The text to share, or null when the file couldn't be read.</summary>
    public static string? ShareText(string file, string title) => throw new NotImplementedException();
    /// <summary>Moves it to Recently deleted for 30 days.</summary>
    public static string? Delete(string file, string title) => throw new NotImplementedException();

    /// <summary>Recently deleted discussions, newest first.</summary>
    public static IReadOnlyList<DeletedItem> RecentlyDeleted()
    {
        var index = Path.Combine(DeletedFolder, "index.json");
        if (!System.IO.File.Exists(index)) return [];
        try
        {
            return (JsonSerializer.Deserialize(System.IO.File.ReadAllText(index), PhoneJson.Default.ListDeletedItem) ?? [])
                .OrderByDescending(d => d.DeletedAt).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    public static string? Restore(DeletedItem item) => throw new NotImplementedException();
    public static void DeleteForGood(IEnumerable<DeletedItem> items) => throw new NotImplementedException();
}

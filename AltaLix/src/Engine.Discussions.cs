using System.Text.Json;
using System.Text.Json.Nodes;
using SymposiumAI;

namespace AltaLix;

// Saved and deleted discussions. Every string? result: null = it worked, otherwise the reason to show.
public static partial class Engine
{
    /// <summary>One saved discussion in the Discussions list.</summary>
    public sealed record SavedItem(string File, string Title, DateTime At, int Messages, string All);

    public static event Action? DeletedChanged;

    static string DeletedFolder => Path.Combine(AppData.Folder, "Deleted");

    /// <summary>Preferences: the file name of the discussion open now ("" for a new one not saved yet).</summary>
    const string LastOpen = "discussion_last_open";

    /// <summary>Writes the open discussion to its file, <c>Discussions/&lt;title&gt;.json</c>; the first time, once
    /// something has been sent, the title comes from the first message.</summary>
    public static void SaveNow()
    {
        var s = Symposium;
        if (s is null || File is null && !s.Messages.Any(m => m.Kind == MessageKind.Human)) return;
        try
        {
            Directory.CreateDirectory(DiscussionsFolder);
            var file = File ?? NewFile(s.Messages.First(m => m.Kind == MessageKind.Human).Text);
            System.IO.File.WriteAllText(file + ".tmp", s.ToJson().ToJsonString());
            System.IO.File.Move(file + ".tmp", file, true);
            if (File is null) Preferences.Set(LastOpen, Path.GetFileName(File = file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // kept at the next message
    }

    /// <summary>A free file for a discussion that starts with <paramref name="text"/>: its first words, without
    /// leading @names or attachments ("Discussion" when none), made unique with " 2", " 3"…</summary>
    static string NewFile(string text)
    {
        var words = SymposiumAI.Symposium.Mentions.Replace(Attach.Words(text), "").Trim().Split('\n')[0].Trim();
        if (words.Length > 40) words = words[..(words.LastIndexOf(' ', 40) is > 10 and var cut ? cut : 40)].TrimEnd(' ', ',', ';', ':');
        var title = DiscussionFiles.NotInName.Replace(words, "-").TrimStart('.').Trim();
        if (title.Length == 0) title = "Discussion";
        var file = Path.Combine(DiscussionsFolder, title + ".json");
        for (int n = 2; System.IO.File.Exists(file); n++) file = Path.Combine(DiscussionsFolder, $"{title} {n}.json");
        return file;
    }

    /// <summary>A discussion read from its file, or null when it can't be read.</summary>
    internal static Symposium? Load(string file)
    {
        try { return JsonNode.Parse(System.IO.File.ReadAllText(file)) is JsonObject o ? Symposium.FromJson(o, DeviceContext) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException
            or FormatException) { return null; }
    }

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

    /// <summary>Makes the discussion kept in <paramref name="file"/> the open one; the one open now is saved first.</summary>
    public static string? Reopen(string file)
    {
        if (file == File) return null;
        if (Symposium.Busy) return "wait for the AIs to finish, or Stop, first.";
        if (Load(file) is not { } s) return "it couldn't be read.";
        SaveNow();
        Use(s, file);
        OnMain(() => Reloaded?.Invoke());
        return null;
    }

    /// <summary>Gives the discussion a new name: its file, analyses and board move with it; the trial still counts it once.</summary>
    public static string? Rename(string file, string newName)
    {
        if (DiscussionFiles.NameProblem(newName, DiscussionsFolder, file) is { } problem) return problem;
        var to = Path.Combine(DiscussionsFolder, newName.Trim() + ".json");
        if (to == file) return null;
        if (file == File) SaveNow();
        if (Move(file, to) is { } why) return why;
        Licence.Renamed(file, to);
        if (file == File) Preferences.Set(LastOpen, Path.GetFileName(File = to));
        return null;
    }

    /// <summary>The text to share, or null when the file couldn't be read: the title, then each message (errors left
    /// out) headed by who wrote it, its room when not the main one, and when.</summary>
    public static string? ShareText(string file, string title)
    {
        if ((file == File ? Symposium : Load(file)) is not { } s) return null;
        var text = new System.Text.StringBuilder(title).Append('\n');
        foreach (var m in s.Messages.Where(m => m.Kind != MessageKind.Error))
            text.Append($"\n{(m.Kind == MessageKind.Sys ? "Note" : m.Speaker)}")
                .Append(m.Room == SymposiumAI.Symposium.MainRoom ? "" : $" ({s.GetRoom(m.Room)?.Name ?? m.Room})")
                .Append($", {m.At:d MMM yyyy HH:mm}:\n{DiscussionFiles.Plain(m.Text)}\n");
        return text.ToString();
    }

    /// <summary>Moves it, with its analyses and board, to Recently deleted for 30 days; the open one is replaced by a
    /// new discussion.</summary>
    public static string? Delete(string file, string title)
    {
        bool open = file == File;
        if (open) SaveNow();
        var item = new DeletedItem(Guid.NewGuid().ToString("N"), Path.GetFileName(file), title, DateTime.UtcNow, 0);
        if (Move(file, Trash(item)) is { } why) return why;
        try { WriteDeleted([.. Deleted(), item]); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Move(Trash(item), file); return e.Message; }
        if (open)
        {
            Use(NewSymposium(), null);
            OnMain(() => Reloaded?.Invoke());
        }
        OnMain(() => DeletedChanged?.Invoke());
        return null;
    }

    /// <summary>Recently deleted discussions, newest first; those deleted 30 days ago or more go for good.</summary>
    public static IReadOnlyList<DeletedItem> RecentlyDeleted()
    {
        var all = Deleted();
        if (all.Any(d => d.DaysLeft == 0)) Forget(all.Where(d => d.DaysLeft == 0));
        return [.. all.Where(d => d.DaysLeft > 0).OrderByDescending(d => d.DeletedAt)];
    }

    /// <summary>Brings it back under its own name, with its analyses and board; not when that name was taken meanwhile.</summary>
    public static string? Restore(DeletedItem item)
    {
        if (DiscussionFiles.NameProblem(Path.GetFileNameWithoutExtension(item.Name), DiscussionsFolder, "") is { } taken)
            return taken + " Rename that one first.";
        if (!System.IO.File.Exists(Trash(item))) return "it isn't there any more.";
        if (Move(Trash(item), Path.Combine(DiscussionsFolder, item.Name)) is { } why) return why;
        Forget([item]);
        OnMain(() => DeletedChanged?.Invoke());
        return null;
    }

    public static void DeleteForGood(IEnumerable<DeletedItem> items)
    {
        Forget(items);
        OnMain(() => DeletedChanged?.Invoke());
    }

    // Recently deleted: Deleted/index.json lists them; Deleted/<id>/ holds discussion.json, analyses.json, board.json.
    static string DeletedIndex => Path.Combine(DeletedFolder, "index.json");
    static string Trash(DeletedItem item) => Path.Combine(DeletedFolder, item.Id, "discussion.json");
    static bool Trashed(string file) => Path.GetDirectoryName(Path.GetDirectoryName(file)) == DeletedFolder;

    static List<DeletedItem> Deleted()
    {
        try { return JsonSerializer.Deserialize(System.IO.File.ReadAllText(DeletedIndex), DeletedItemsJson.Default.ListDeletedItem) ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    static void WriteDeleted(IEnumerable<DeletedItem> items)
    {
        Directory.CreateDirectory(DeletedFolder);
        System.IO.File.WriteAllText(DeletedIndex, JsonSerializer.Serialize(items.ToList(), DeletedItemsJson.Default.ListDeletedItem));
    }

    /// <summary>Removes them, and all kept with them, for good.</summary>
    static void Forget(IEnumerable<DeletedItem> items)
    {
        var ids = items.Select(i => i.Id).ToHashSet();
        try
        {
            foreach (var id in ids)
                if (Directory.Exists(Path.Combine(DeletedFolder, id))) Directory.Delete(Path.Combine(DeletedFolder, id), true);
            WriteDeleted(Deleted().Where(d => !ids.Contains(d.Id)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // tried again at the next look
    }

    /// <summary>Moves a discussion's file with its analyses and board, between the Discussions folder (analyses/TITLE.json,
    /// referee-boards.json by title) and a Recently deleted folder (analyses.json, board.json); null or the reason.</summary>
    static string? Move(string from, string to)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            System.IO.File.Move(from, to);
            string Analyses(string f) => Trashed(f) ? Path.Combine(Path.GetDirectoryName(f)!, "analyses.json") : AnalysesFile(f);
            if (System.IO.File.Exists(Analyses(from)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Analyses(to))!);
                System.IO.File.Move(Analyses(from), Analyses(to), true);
            }
            if (Board(from) is { } board) Board(to, board);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
    }

    /// <summary>Takes the board kept for a discussion out (null: none), or with <paramref name="put"/> keeps that one for it.</summary>
    static JsonNode? Board(string file, JsonNode? put = null)
    {
        bool trashed = Trashed(file);
        var path = trashed ? Path.Combine(Path.GetDirectoryName(file)!, "board.json") : BoardsFile;
        var key = trashed ? "board" : Path.GetFileNameWithoutExtension(file);
        var all = Boards(path);
        if (!all.TryGetPropertyValue(key, out var board) && put is null) return null;
        all.Remove(key);
        if (put is not null) all[key] = put;
        System.IO.File.WriteAllText(path, all.ToJsonString());
        return board;
    }
}

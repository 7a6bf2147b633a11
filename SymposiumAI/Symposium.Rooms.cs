using System.Text;
using System.Text.Json.Nodes;

namespace SymposiumAI;

public sealed partial class Symposium
{
    /// <summary>The main room's id.</summary>
    public const string MainRoom = "main";

    public RoomList Rooms { get; }

    /// <summary>Id of the room the user is in.</summary>
    public string CurrentRoom
    {
        get;
        set => field = GetRoom(value)?.Id ?? throw new ArgumentException($"No room \"{value}\".", nameof(value));
    } = MainRoom;

    public Room? GetRoom(string id) => Rooms.Get(id);

    /// <summary>The room to post into; InvalidOperationException when it is closed (or isn't there).</summary>
    Room OpenRoom(string id) => GetRoom(id) is { Closed: false } r ? r : throw new InvalidOperationException("That room is closed.");

    /// <summary>Opens one room per AI taking part (the referee stays in the main room), all in one group, and
    /// returns them.</summary>
    public IReadOnlyList<Room> SeparateEveryone()
    {
        var ais = _agents.Where(a => a.Enabled && a != Referee).ToList();
        var group = "group" + Rooms.Count;
        return [.. ais.Select(a => Rooms.Add([a.Name], a.Name, group))];
    }

    /// <summary>Everyone back into the main room: every session room closes.</summary>
    public void Together()
    {
        foreach (var room in Rooms.Open) room.Closed = true;
        CurrentRoom = MainRoom;
    }

    /// <summary>Closes a session room; what was said stays, its AIs go back to the main room, and so does the user
    /// if they were in it.</summary>
    public void CloseRoom(string roomId)
    {
        if (GetRoom(roomId) is not { IsMain: false } room) throw new InvalidOperationException("The main room stays open.");
        room.Closed = true;
        if (CurrentRoom == room.Id) CurrentRoom = MainRoom;
    }

    /// <summary>Opens a room with these AIs (moved out of any other session room; the referee stays in the main
    /// room), named after them when no name is given.</summary>
    public Room OpenBreakout(IEnumerable<Agent> ais, string? name)
    {
        var names = ais.Where(a => a != Referee).Select(a => a.Name).Distinct().ToList();
        if (names.Count == 0) throw new InvalidOperationException("Pick at least one AI other than the referee.");
        return Rooms.Add(names, name ?? string.Join(" & ", names), null);
    }

    /// <summary>Copies messages into another room, marked as shared by the user, with where they came from.</summary>
    public void ShareInto(string roomId, IEnumerable<int> messageNumbers)
    {
        var to = OpenRoom(roomId);
        var shared = messageNumbers.Distinct().Order().Select(n => _messages[n]).ToList();
        foreach (var m in shared)
            Add(new(UserName, $"*Shared from “{GetRoom(m.Room)?.Name ?? m.Room}” · {m.Speaker}:*\n\n{m.Text}",
                MessageKind.Human, to.Id, DateTime.Now));
    }

    /// <summary>Names of the AIs in the main room: everyone shown but the referee and those in a session room.</summary>
    internal IReadOnlyCollection<string> MainAis() => _agents.Select(a => a.Name)
        .Where(n => !string.Equals(n, Referee?.Name, StringComparison.OrdinalIgnoreCase) && Rooms.BreakoutOf(n) is null)
        .ToList();

    partial void RoomsPrompt(Agent ai, string room, StringBuilder prompt)
    {
        if (GetRoom(room) is { IsMain: false } r)
            prompt.Append($"You are in \"{r.Name}\", a room of its own: only what was said here is shown, not the other rooms' talk.\n");
    }

    partial void RoomsFile(JsonObject file, bool saving)
    {
        if (saving)
        {
            file["Rooms"] = new JsonArray([.. Rooms.All().Where(r => !r.IsMain).Select(r => (JsonNode)new JsonObject
            {
                ["Id"] = r.Id, ["Name"] = r.Name, ["Closed"] = r.Closed, ["Group"] = r.Group,
                ["Ais"] = new JsonArray([.. r.Ais.Select(a => (JsonNode)a)]),
            })]);
            file["CurrentRoom"] = CurrentRoom;
            return;
        }
        foreach (var r in file["Rooms"]?.AsArray() ?? [])
            if (r is not null)
                Rooms.Restore(new Room((string)r["Id"]!, (string?)r["Name"] ?? "", this,
                    r["Ais"]?.AsArray().Select(a => (string)a!), (string?)r["Group"]) { Closed = (bool?)r["Closed"] ?? false });
        if ((string?)file["CurrentRoom"] is { } current && GetRoom(current) is not null) CurrentRoom = current;
    }
}

/// <summary>The discussion's rooms: the main one and any session rooms, open or closed.</summary>
public sealed class RoomList
{
    readonly List<Room> _rooms;
    readonly Symposium _symposium;

    internal RoomList(Symposium s) => _rooms = [new Room(Symposium.MainRoom, "Main room", _symposium = s)];

    internal int Count => _rooms.Count;

    /// <summary>Every room, closed ones included. The names of the AIs shown are the discussion's own (UseAgents).</summary>
    public IReadOnlyList<Room> All(IEnumerable<string> shownNames) => All();

    internal IReadOnlyList<Room> All() => _rooms.ToList();

    /// <summary>The open session rooms.</summary>
    public IReadOnlyCollection<Room> Open => _rooms.Where(r => !r.IsMain && !r.Closed).ToList();

    /// <summary>The session room an AI is in, or null (main room).</summary>
    public Room? BreakoutOf(string aiName) =>
        _rooms.FirstOrDefault(r => !r.IsMain && !r.Closed && r.Ais.Contains(aiName, StringComparer.OrdinalIgnoreCase));

    internal Room? Get(string id) => _rooms.FirstOrDefault(r => r.Id == id);

    /// <summary>Opens a session room with these AIs, taking them out of the rooms they were in (a room left without
    /// AIs closes, keeping the last one's name); a name already taken gets " 2", " 3"…</summary>
    internal Room Add(IReadOnlyList<string> ais, string name, string? group)
    {
        foreach (var ai in ais)
            if (BreakoutOf(ai) is { } was)
                if (was.Ais.Count == 1) was.Closed = true;
                else was.Leave(ai);
        var unique = name;
        for (int n = 2; _rooms.Any(r => r.Name.Equals(unique, StringComparison.OrdinalIgnoreCase)); n++) unique = $"{name} {n}";
        var room = new Room("room" + _rooms.Count, unique, _symposium, ais, group);
        _rooms.Add(room);
        return room;
    }

    internal void Restore(Room room)
    {
        if (Get(room.Id) is null) _rooms.Add(room);
    }
}

/// <summary>A room of the discussion.</summary>
public sealed class Room
{
    readonly Symposium _symposium;
    readonly List<string> _ais;

    internal Room(string id, string name, Symposium symposium, IEnumerable<string>? ais = null, string? group = null)
    {
        Id = id;
        Name = name;
        _symposium = symposium;
        _ais = ais?.ToList() ?? [];
        Group = group;
    }

    public string Id { get; }
    public string Name { get; }
    public bool Closed { get; internal set; }
    public bool IsMain => Id == Symposium.MainRoom;
    /// <summary>Rooms opened together share a group.</summary>
    public string? Group { get; }
    /// <summary>People in the room: the user, then anyone else who has written here (guests).</summary>
    public IEnumerable<string> Humans =>
    [
        _symposium.UserName,
        .. _symposium.Messages.Where(m => m.Room == Id && m.Kind == MessageKind.Human).Select(m => m.Speaker)
            .Where(n => !n.Equals(_symposium.UserName, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase),
    ];
    /// <summary>Names of the AIs in the room.</summary>
    public IReadOnlyCollection<string> Ais => IsMain ? _symposium.MainAis() : _ais;

    internal void Leave(string ai) => _ais.RemoveAll(a => a.Equals(ai, StringComparison.OrdinalIgnoreCase));
}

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

    /// <summary>Opens one room per AI and returns them.</summary>
    public IReadOnlyList<Room> SeparateEveryone() => throw new NotImplementedException();

    /// <summary>Everyone back into the main room.</summary>
    public void Together() => throw new NotImplementedException();

    /// <summary>Closes a session room; what was said stays, its AIs go back to the main room.</summary>
    public void CloseRoom(string roomId) => throw new NotImplementedException();

    public Room OpenBreakout(IEnumerable<Agent> ais, string? name) => throw new NotImplementedException();

    /// <summary>Copies messages into another room.</summary>
    public void ShareInto(string roomId, IEnumerable<int> messageNumbers) => throw new NotImplementedException();

    /// <summary>Names of the AIs in the main room: everyone shown but the referee and those in a session room.</summary>
    internal IReadOnlyCollection<string> MainAis() =>
        (Rooms.Shown ?? _agents.Select(a => a.Name))
        .Where(n => !string.Equals(n, Referee?.Name, StringComparison.OrdinalIgnoreCase) && Rooms.BreakoutOf(n) is null)
        .ToList();
}

/// <summary>The discussion's rooms: the main one and any session rooms, open or closed.</summary>
public sealed class RoomList
{
    readonly List<Room> _rooms;

    internal RoomList(Symposium s) => _rooms = [new Room(Symposium.MainRoom, "Main room", s)];

    /// <summary>The names of the AIs shown, as last given to <see cref="All"/>.</summary>
    internal IReadOnlyList<string>? Shown { get; private set; }

    /// <summary>Every room, closed ones included, given the names of the AIs shown.</summary>
    public IReadOnlyList<Room> All(IEnumerable<string> shownNames)
    {
        Shown = shownNames.ToList();
        return _rooms.ToList();
    }

    /// <summary>The open session rooms.</summary>
    public IReadOnlyCollection<Room> Open => _rooms.Where(r => !r.IsMain && !r.Closed).ToList();

    /// <summary>The session room an AI is in, or null (main room).</summary>
    public Room? BreakoutOf(string aiName) =>
        _rooms.FirstOrDefault(r => !r.IsMain && !r.Closed && r.Ais.Contains(aiName, StringComparer.OrdinalIgnoreCase));

    internal Room? Get(string id) => _rooms.FirstOrDefault(r => r.Id == id);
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
    /// <summary>People in the room.</summary>
    public IEnumerable<string> Humans => [_symposium.UserName];
    /// <summary>Names of the AIs in the room.</summary>
    public IReadOnlyCollection<string> Ais => IsMain ? _symposium.MainAis() : _ais;
}

namespace AltaLix;

public static partial class Engine
{
    public static event Action? RoomsChanged;

    /// <summary>Runs <paramref name="change"/> to the rooms unless it is refused: null when it went through, else the refusal.
    /// Refused while the AIs are answering; a change the rooms can't take (a closed room, the main room) says why.</summary>
    public static string? ChangeRooms(Action change)
    {
        if (Symposium.Busy) return "The rooms can't change while the AIs are answering: wait for them to finish, or Stop, first.";
        try { change(); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException) { return e.Message; }
        SaveNow();
        OnMain(() => RoomsChanged?.Invoke());
        return null;
    }
}

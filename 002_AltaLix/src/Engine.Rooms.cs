namespace AltaLix;

public static partial class Engine
{
    public static event Action? RoomsChanged;

    /// <summary>Runs <paramref name="change"/> to the rooms unless it is refused: null when it went through, else the refusal.</summary>
    public static string? ChangeRooms(Action change) => throw new NotImplementedException();
}

using System.Text.Json;
using System.Text.Json.Nodes;
using SymposiumAI;

namespace AltaLix;

// The referee's board and the AIs' step lists.
public static partial class Engine
{
    public static event Action<RefereeBoard>? BoardUpdated;
    /// <summary>True while the referee is working.</summary>
    public static event Action<bool>? Refereeing;
    /// <summary>Board exists/unseen changed.</summary>
    public static event Action? BoardStateChanged;
    public static event Action? StepsChanged;

    /// <summary>A board change hasn't been seen yet.</summary>
    public static bool BoardUnseen { get; private set; }

    /// <summary>Boards by discussion title.</summary>
    static string BoardsFile => Path.Combine(AppData.Folder, "referee-boards.json");

    public static void MarkBoardSeen()
    {
        if (!BoardUnseen) return;
        BoardUnseen = false;
        OnMain(() => BoardStateChanged?.Invoke());
    }

    /// <summary>Null: no referee. Throws InvalidOperationException when refused.</summary>
    public static void SetReferee(Agent? agent)
    {
        var s = Symposium;
        if (agent == s.Referee) return;
        if (s.Busy)
            throw new InvalidOperationException("The referee can't change while the AIs are answering. Wait for the round to end, or stop it.");
        if (agent is not null && !s.Agents.Contains(agent))
            throw new InvalidOperationException($"{agent.Name} isn't one of this discussion's AIs.");
        if (agent is not null && !s.Agents.Any(a => a != agent && a.Enabled))
            throw new InvalidOperationException($"{agent.Name} can't referee: no other AI would be left to discuss. Let another AI take part first.");
        s.SetReferee(agent);
        RaiseAisChanged();
        OnMain(() => BoardStateChanged?.Invoke());
    }

    /// <summary>"again" (post the list again), "clear" (off the board), "tick" (toggle step index).</summary>
    public static void StepAction(string action, StepList list, int index)
    {
        switch (action)
        {
            case "tick": Symposium.Tick(list, index); break;
            case "again": Symposium.PostAgain(list); break;
            case "clear": Symposium.ClearSteps(list); break;
            default: throw new ArgumentException($"No step action \"{action}\".", nameof(action));
        }
        SaveNow();
    }

    /// <summary>A referee is asked on its subscription when that is on, else on its key's quick model. Start sets it once.</summary>
    static void StartBoard() => SymposiumAI.Symposium.QuickOf = c => c switch
    {
        EitherConnector { OnSubscription: true } e => e.Subscription!,
        EitherConnector e => e.Api.Quick,
        _ => c,
    };

    /// <summary>Engine.Use calls this for each discussion it opens: its kept board, and its board events passed on, on
    /// the main thread, while it stays open.</summary>
    static void UseBoard(Symposium s, string? file)
    {
        if (file is not null && Boards(BoardsFile)[Path.GetFileNameWithoutExtension(file)] is JsonObject kept)
            s.UseBoard(RefereeBoard.FromJson(kept, s.Messages.Count));
        BoardUnseen = false;
        s.RoundDone += room => _ = s.UpdateBoardAsync(manual: false);
        s.Refereeing += on => OnMain(s, () => Refereeing?.Invoke(on));
        s.BoardMade += b => OnMain(s, () =>
        {
            if (File is not null) KeepBoard(File, b);
            BoardUnseen = true;
            BoardUpdated?.Invoke(b);
            BoardStateChanged?.Invoke();
        });
        s.StepListsChanged += () => OnMain(s, () =>
        {
            StepsChanged?.Invoke();
            BoardStateChanged?.Invoke();
        });
        OnMain(() => BoardStateChanged?.Invoke());
    }

    /// <summary>The boards kept in a file, by key; none when it is missing or damaged.</summary>
    static JsonObject Boards(string path)
    {
        try { return JsonNode.Parse(System.IO.File.ReadAllText(path)) as JsonObject ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    static void KeepBoard(string file, RefereeBoard board)
    {
        try { Board(file, board.ToJson()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // kept with the next board
    }
}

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

    public static void MarkBoardSeen()
    {
        if (!BoardUnseen) return;
        BoardUnseen = false;
        OnMain(() => BoardStateChanged?.Invoke());
    }

    /// <summary>Null: no referee. Throws InvalidOperationException when refused.</summary>
    public static void SetReferee(Agent? agent) => throw new NotImplementedException();

    /// <summary>"again" (post the list again), "clear" (off the board), "tick" (toggle step index).</summary>
    public static void StepAction(string action, StepList list, int index) => throw new NotImplementedException();
}

namespace SymposiumAI;

public sealed partial class Symposium
{
    readonly List<StepList> _stepLists = [];

    /// <summary>The AI refereeing (not in the discussion, stays in the main room), or null.</summary>
    public Agent? Referee { get; private set; }

    /// <summary>The latest board; may remain after the referee is removed.</summary>
    public RefereeBoard? Board { get; private set; }

    /// <summary>The step lists the AIs have left in the chat.</summary>
    public IReadOnlyList<StepList> StepLists => _stepLists;

    /// <summary>Asks the referee for a new board.</summary>
    public Task UpdateBoardAsync(bool manual) => throw new NotImplementedException();
}

/// <summary>The referee's summary of the discussion. Refs are message numbers.</summary>
public sealed record RefereeBoard(
    string Referee, DateTime At, int UpTo, string OnTheTable,
    IReadOnlyList<RefereeBoard.Position> Positions,
    IReadOnlyList<RefereeBoard.Point> Agreed,
    IReadOnlyList<RefereeBoard.Point> Disputed,
    IReadOnlyList<RefereeBoard.Decision> Waiting)
{
    public sealed record Position(string Who, string Text, IReadOnlyList<int> Refs);
    public sealed record Point(string Text, IReadOnlyList<int> Refs);
    /// <summary>A question waiting for the user; Recommended indexes Options (out of range: none).</summary>
    public sealed record Decision(string Question, IReadOnlyList<string> Options, int Recommended, IReadOnlyList<int> Refs);
}

/// <summary>Numbered instructions an AI left in the chat, ticked off as the user goes.</summary>
public sealed class StepList(string title, string @for, IReadOnlyList<StepList.Step> steps, int source, string by)
{
    public sealed class Step(string @do, string copy)
    {
        public bool Done { get; internal set; }
        /// <summary>The instruction.</summary>
        public string Do { get; } = @do;
        /// <summary>Text for the Copy button; empty: none.</summary>
        public string Copy { get; } = copy;
    }

    public string Title { get; } = title;
    /// <summary>Whom it is for.</summary>
    public string For { get; } = @for;
    public IReadOnlyList<Step> Steps { get; } = steps;
    /// <summary>Number of the message it came from; negative: none.</summary>
    public int Source { get; } = source;
    /// <summary>The author AI's name, or empty.</summary>
    public string By { get; } = by;
    public int DoneCount => Steps.Count(s => s.Done);
    public bool AllDone => Steps.Count > 0 && Steps.All(s => s.Done);
}

/// <summary>Step-list markup in AI replies.</summary>
public static class Steps
{
    /// <summary>A reply as Markdown for this user's chat: step-list markup becomes a readable list.</summary>
    public static string ForChat(string text, string userName) => text;
}

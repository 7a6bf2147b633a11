namespace SymposiumAI;

/// <summary>Saved discussions as files, and their text.</summary>
public static class DiscussionFiles
{
    /// <summary>Plain text of a message.</summary>
    public static string Plain(string markdown) => throw new NotImplementedException();

    /// <summary>Null when <paramref name="name"/> can be the discussion's new name; otherwise the problem.</summary>
    public static string? NameProblem(string name, string folder, string currentFile) => throw new NotImplementedException();

    /// <summary>Null: no match; "": a match with nothing to quote; otherwise a snippet.</summary>
    public static string? Find(string title, string all, string query) => throw new NotImplementedException();
}

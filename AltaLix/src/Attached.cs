namespace AltaLix;

using Attachments = SymposiumAI.Attachments;

/// What the composer has queued up: a picture or something readable, which only the kind decides.
public sealed record Attached(string Name, string File, Attachments.Kind Kind)
{
    public bool Picture => Kind == Attachments.Kind.Picture;
    /// <summary>
    /// File is relative to the engine's attachments folder; this resolves it on every read.
    /// </summary>
    public string Path => System.IO.Path.Combine(Engine.AttachmentsFolder, File);
}

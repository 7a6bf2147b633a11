using SymposiumAI;

namespace AltaLix;

// The licence's side of the engine: a discussion counts (trial or free taste) once an AI answers in it, and at start-up
// the key is read and, at most once a week, checked with the licence server; what that check says is shown as a note.
public static partial class Engine
{
    static void StartLicence()
    {
        MessageAdded += m => { if (m.Kind == MessageKind.Chat && File is { } file) Licence.Count(file); };
        _ = CheckLicenceAsync();
    }

    static async Task CheckLicenceAsync()
    {
        await Licence.LoadAsync();
        if (await Licence.CheckKeyAsync() is { } note) OnMain(() => Symposium.Note(note));
    }
}

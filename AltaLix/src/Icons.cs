/*
 * Symbol names for every icon in the app, passed as the name argument to the Icons drawing
 * methods, which look them up as system symbol images.
 */
namespace AltaLix;

public static partial class Icons
{
    /// <summary>
    /// Each value must be a valid system symbol name, because an unknown name renders as a
    /// question-mark glyph.
    /// </summary>
    public const string Send = "arrow.up.circle.fill";
    public const string Stop = "stop.circle.fill";
    public const string NewDiscussion = "plus.bubble";
    public const string Board = "checklist";
    public const string BoardReady = "checklist.checked";
    public const string Analysis = "text.magnifyingglass";
    public const string Context = "note.text";
    public const string Discussion = "bubble.left.and.bubble.right";
    public const string Discussions = "clock.arrow.circlepath";
    public const string Settings = "gearshape";
    // Per-message actions (dot menu)
    public const string Copy = "doc.on.doc";
    public const string Share = "square.and.arrow.up";
    public const string AskAgain = "arrow.clockwise";
    public const string Report = "exclamationmark.bubble";
    // The composer's attach menu and the room picker.
    public const string Attach = "plus.circle";
    public const string PhotoLibrary = "photo.on.rectangle";
    public const string Camera = "camera";
    public const string Files = "folder";
    public const string Paste = "doc.on.clipboard";
    public const string RoomPicker = "chevron.down";
    public const string Invite = "person.badge.plus";
    public const string ShareInto = "arrowshape.turn.up.right";
}

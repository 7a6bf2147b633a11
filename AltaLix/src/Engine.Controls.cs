using SymposiumAI;

namespace AltaLix;

// Discussion controls, kept in Preferences. Ids are always ones DiscussionControls lists.
public static partial class Engine
{
    public static event Action? ControlsChanged;

    /// <summary>The open discussion's posture, the one its AIs are asked with; the app's while it has none yet.</summary>
    public static string Posture => Valid(Symposium?.Posture ?? Preferences.Get("controls_posture", ""), DiscussionControls.Postures);
    /// <summary>Sets the app's posture, which the open discussion takes too.</summary>
    public static void SetPosture(string id)
    {
        Preferences.Set("controls_posture", Symposium.Posture = Valid(id, DiscussionControls.Postures));
        RaiseControlsChanged();
    }

    public static string ReplyStyle => Valid(Preferences.Get("controls_reply_style", ""), DiscussionControls.ReplyStyles);
    public static void SetReplyStyle(string id) { Preferences.Set("controls_reply_style", Valid(id, DiscussionControls.ReplyStyles)); RaiseControlsChanged(); }

    /// <summary>With @all, a different AI opens each round.</summary>
    public static bool RotateFirst => Preferences.Get("controls_rotate_first", true);
    public static void SetRotateFirst(bool on) { Preferences.Set("controls_rotate_first", on); RaiseControlsChanged(); }

    /// <summary>An AI with nothing new says so in one line.</summary>
    public static bool NothingToAdd => Preferences.Get("controls_nothing_to_add", true);
    public static void SetNothingToAdd(bool on) { Preferences.Set("controls_nothing_to_add", on); RaiseControlsChanged(); }

    /// <summary>Times the AIs may pass the floor with @Name (0: never); Licence.HandOffs caps it.</summary>
    public static int HandOffLimit => Math.Max(0, Preferences.Get("controls_hand_offs", 3));
    public static void SetHandOffLimit(int n) { Preferences.Set("controls_hand_offs", Math.Max(0, n)); RaiseControlsChanged(); }

    /// <summary>The id when the choices list it, else the first choice's (the default).</summary>
    static string Valid(string id, IReadOnlyList<DiscussionControls.Choice> choices) => DiscussionControls.Pick(choices, id).Id;

    static void RaiseControlsChanged() => OnMain(() => ControlsChanged?.Invoke());
}

using UIKit;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace AltaLix;

public sealed partial class MessageCell
{
    /// <summary>
    /// Attaches the message menu to a bubble: a right-click or a long press
    /// shows an edit menu with copy, share, ask again, report and share into
    /// another room.
    /// </summary>
    static partial void AttachMenu(View view, MessageRow r)
    {
        // Without a native view there is nothing to attach to. This also covers HandlerChanged
        // firing when the handler is removed.
        if (view.Handler?.PlatformView is not UIView native) return;
        // Re-attach cleanly (recycled cells keep their interaction otherwise):
        // drop our earlier menu's interactions and recognizers.
        foreach (var old in native.Interactions.OfType<UIEditMenuInteraction>().ToList())
            native.RemoveInteraction(old);
        // Context-menu interactions are cleared too, so only the edit menu added below answers on
        // this bubble.
        foreach (var old in native.Interactions.OfType<UIContextMenuInteraction>().ToList())
            native.RemoveInteraction(old);
        // Only recognizers whose delegate is a MenuGestures are removed, so the transcript's own
        // recognizers stay. A null collection counts as empty.
        foreach (var g in native.GestureRecognizers?.Where(
                     g => g.Delegate is MenuGestures).ToList() ?? [])
            native.RemoveGestureRecognizer(g);
        // One menu object shared by every gesture on this bubble.
        var menu = new MessageMenu(r, native);
        // The table holds the menu, and with it the gesture delegate, for as long as the native
        // view lives. AddOrUpdate replaces the menu left by an earlier row on a recycled view.
        Menus.AddOrUpdate(native, menu);
        var show = new UIEditMenuInteraction(menu);
        native.AddInteraction(show);
        // Right-click shows the menu right away, like a desktop menu should.
        var tap = new UITapGestureRecognizer(
            g => { if (g.State is UIGestureRecognizerState.Began or UIGestureRecognizerState.Ended)
                       show.PresentEditMenu(UIEditMenuConfiguration.Create(
                           null, g.LocationInView(native))); })
            { ButtonMaskRequired = UIEventButtonMask.Secondary, CancelsTouchesInView = false,
              Delegate = menu.Gestures };
        // Long-press on the trackpad / by finger: shown once it is recognised, not again on lifting.
        var press = new UILongPressGestureRecognizer(
            g => { if (g.State is UIGestureRecognizerState.Began)
                       show.PresentEditMenu(UIEditMenuConfiguration.Create(
                           null, g.LocationInView(native))); })
        { MinimumPressDuration = 0.6, CancelsTouchesInView = false,
          Delegate = menu.Gestures };
        native.AddGestureRecognizer(tap);
        native.AddGestureRecognizer(press);
    }

    /// <summary>
    /// True when this UIView lies inside a message bubble that has a menu.
    /// </summary>
    public static bool InList(UIView view)
    {
        // Walks from the view up through every superview, so any subview of a bubble counts.
        for (var v = view; v is not null; v = v.Superview)
            if (Menus.TryGetValue(v, out _)) return true;
        return false;
    }

    /// <summary>The shared handler for this bubble's gestures.</summary>
    internal sealed class MessageMenu(MessageRow r, UIView bubble)
        : UIContextMenuInteractionDelegate, IUIEditMenuInteractionDelegate
    {
        /// <summary>
        /// The delegate for this bubble's tap and long-press recognizers.
        /// </summary>
        public readonly MenuGestures Gestures = new();

        /// <summary>
        /// The menu is built only when it is requested, so it reflects the current selection.
        /// </summary>
        public override UIContextMenuConfiguration? GetConfigurationForMenu(
            UIContextMenuInteraction interaction, CoreGraphics.CGPoint location)
            => UIContextMenuConfiguration.Create(
                null, null, _ => Build());

        /// <summary>The menu for the bubble under the press or the pointer.</summary>
        [Export("editMenuInteraction:menuForConfiguration:suggestedActions:")]
        public UIMenu? GetMenu(UIEditMenuInteraction interaction,
                               UIEditMenuConfiguration? configuration,
                               UIMenuElement[] suggestedActions) => Build();

        /// <summary>
        /// Entries are rebuilt on every request, in this order: selection copy, copy, select text,
        /// share, ask again, report, share into.
        /// </summary>
        UIMenu? Build()
        {
            var actions = new List<UIMenuElement>();
            var selected = Selected();
            // "Copy selection" only when there is one — otherwise the plain Copy below suffices.
            if (selected is not null && selected.Length > 0)
                actions.Add(UIAction.Create("Copy selection",
                    UIImage.GetSystemImage("doc.on.doc"), null,
                    _ => UIPasteboard.General.String = selected));
            // "Copy message" appears only when "Copy selection" was added above, so the two labels
            // can be told apart.
            actions.Add(Action(actions.Count > 0 ? "Copy message" : "Copy", "doc.on.doc", "copy"));
            // The message on a page of its own, to choose any part of it to copy.
            actions.Add(Action("Select Text…", "selection.pin.in.out", "select"));
            actions.Add(Action("Share", "square.and.arrow.up", "share"));
            // An answer, or one that failed, can be asked again.
            if (r.Kind is MessageKind.Chat or MessageKind.Error)
                actions.Add(Action("Ask " + r.Who + " again", "arrow.clockwise", "again"));
            if (Report.Offered(r))
                actions.Add(Action("Report…", "exclamationmark.bubble", "report"));
            // Messages and answers can be shared into another room.
            if (r.Kind is MessageKind.Chat or MessageKind.Human)
            {
                // No ShareTargets callback, or an empty list, means no "Share into…" submenu. Each
                // room's action id is "into:" plus its id.
                IReadOnlyList<(string Id, string Title)>? rooms = MessageCell.ShareTargets?.Invoke();
                if (rooms is not null && rooms.Count > 0)
                    actions.Add(UIMenu.Create("Share into…", UIImage.GetSystemImage("arrowshape.turn.up.right"),
                        default, default, [.. rooms.Select(room => Action(
                            room.Title, room.Id == "main" ? "house" : "door.left.hand.open",
                            "into:" + room.Id))]));
            }
            return UIMenu.Create([.. actions]);
        }

        /// <summary>The text highlighted inside this message, if any.</summary>
        string? Selected()
        {
            // Depth-first, with each view listed before its subviews. The first text view that has
            // a selection wins.
            IEnumerable<UIView> Every(UIView v) => v.Subviews.SelectMany(Every).Prepend(v);
            foreach (var t in Every(bubble).OfType<UITextView>())
            {
                if (t.SelectedRange.Length <= 0) continue;
                var text = t.Text;
                // SelectedRange and the .NET string both count UTF-16 units. The bounds check
                // keeps Substring from throwing when the range runs past the current text.
                if (text is not null && t.SelectedRange.Location + t.SelectedRange.Length <= text.Length)
                    return text.Substring((int)t.SelectedRange.Location, (int)t.SelectedRange.Length);
            }
            return null;
        }

        /// <summary>One menu entry; its action runs a moment after the menu has closed.</summary>
        UIAction Action(string title, string symbol, string action)
            => UIAction.Create(title, UIImage.GetSystemImage(symbol), null, _ =>
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Waits for the menu to finish closing before the action runs. If Act is
                    // unset, choosing an entry does nothing.
                    await Task.Delay(400);
                    if (MessageCell.Act is { } act) await act(r, action);
                }));
    }

    /// <summary>A gesture delegate that lets our recognizers run beside the transcript's own.</summary>
    internal sealed class MenuGestures : UIGestureRecognizerDelegate
    {
        /// <summary>
        /// Always true, so the menu gestures never block scrolling or the text view's own gestures.
        /// </summary>
        public override bool ShouldRecognizeSimultaneously(
            UIGestureRecognizer gestureRecognizer, UIGestureRecognizer otherGestureRecognizer) => true;

        /// <summary>
        /// A long press that starts on a text view is left to the text view.
        /// </summary>
        public override bool ShouldReceiveTouch(UIGestureRecognizer recognizer, UITouch touch)
            => recognizer is not UILongPressGestureRecognizer
               || touch.View is not UITextView;
    }
}

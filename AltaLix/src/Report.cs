/*
 * Offers a report on AI replies and on other people's messages, and builds an e-mail about them.
 * AskAsync asks the user with an action sheet and, when hosting, can also remove the guest. It
 * then composes a mailto URI with the trimmed message text and app details. If no mail app opens
 * it, an alert tells the user where to write instead.
 */
using System.Net.Mail;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using SymposiumAI;

namespace AltaLix;

/// <summary>Lets the user report a guest's message or an AI reply by e-mail.</summary>
public static class Report
{
    public const string Address = "support@reports.example";

    /// <summary>
    /// True for any Chat row, or for a Human row written by someone other than the local user;
    /// other kinds are never offered.
    /// </summary>
    public static bool Offered(MessageRow r) => r.Kind == MessageKind.Chat
        || (r.Kind == MessageKind.Human && IsGuest(r.Who));

    static bool IsGuest(string who) => !Engine.IsMine(who);

    public static async Task AskAsync(Page page, MessageRow r)
    {
        var guest = r.Kind == MessageKind.Human;
        // Removal is offered only while hosting and only if the author's name is in the guest
        // list, compared ignoring case.
        var canRemove = guest && Engine.Host?.Guests().Any(g => string.Equals(g.name, r.Who, StringComparison.OrdinalIgnoreCase)) == true;

        var removeAlso = "Report and remove " + r.Who;
        var action = await page.DisplayActionSheetAsync(
            guest ? $"Report {r.Who}'s message?" : $"Report this reply from {r.Who}?",
            "Cancel", null,
            canRemove ? ["Report", removeAlso] : ["Report"]);
        // Cancel or dismissing the sheet gives an answer that matches neither choice, so nothing
        // is sent.
        if (action != "Report" && action != removeAlso) return;

        if (action == removeAlso && Engine.Host is { } host)
        {
            host.Remove(r.Who);
            Engine.Symposium!.Note(r.Who + " was removed from the discussion. The code has changed.");
        }

        var text = DiscussionFiles.Plain(r.Text).Trim();
        // For example, a 2000-character message becomes its first 1500 characters plus "…", 1501
        // in all.
        if (text.Length > 1500) text = text[..1500] + "…";

        var subject = guest ? "ZenrilioAI: reporting a guest's message" : $"ZenrilioAI: reporting a reply from {r.Who}";
        var body = $"What's wrong with it (please say):\n\n\n---\n"
            + $"{(guest ? "Guest" : "AI")}: {r.Who}{(string.IsNullOrEmpty(r.Model) ? "" : " (" + r.Model + ")")}\n"
            + $"When: {r.At:d MMM yyyy HH:mm}\n"
            + $"ZenrilioAI {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString}) on {(DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ? "Mac" : "iPhone")}\n\n"
            + $"The message:\n{text}\n";

        // EscapeDataString encodes spaces, newlines and "&" so the subject and body can't break
        // the query string.
        var uri = new Uri($"mailto:{Address}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
        if (!await Launcher.Default.TryOpenAsync(uri))
            await page.DisplayAlertAsync("Report", $"No mail app is set up. Send what happened to {Address}.", "OK");
    }
}

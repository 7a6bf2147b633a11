using AltaLix;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PhotosUI;
using SkiaSharp;
using Stubs;
using SymposiumAI;
using UIKit;
using Sheet = ZenrilioShare.Example.ShareSheet;

namespace Tests;

/// <summary>J6, J7, J18: pictures and files into the composer (the pickers, the share extension), and on to the AIs.</summary>
public sealed class AttachTests
{
    [Fact]
    public async Task PickedPictureAndFilesGoFromTheTrayToTheAIsInTheirAPIsOwnForm()
    {
        await TheApp.Ready("Claude", "GPT");
        var page = await Page();
        await Choose(page, "Photo Library", Photos(Temp("holiday.png", Png(3000, 2000))));
        await Tray(page, 1);
        await Choose(page, "Choose File", Files(Temp("plan.txt", "photosynthesis"u8.ToArray()), Temp("notes.pdf", Pdf)));
        // The library names the photo without extension: it is saved as a JPEG all the same.
        Assert.Equal(["holiday.jpg", "plan.txt", "notes.pdf"], await Tray(page, 3));

        await TheApp.Run(() =>
        {
            TheApp.All<Editor>(page).Single().Text = "What do you see?";
            Button(page, "Send").SendClicked();
        });
        await TheApp.Settle();
        await TheApp.Until(() => !Engine.Symposium.Busy, "the answers");
        Assert.Empty(await Tray(page));
        var log = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
        Assert.Equal("What do you see?\n\n![picture 1](attachments/holiday.jpg)\n[📎 plan.txt](attachments/plan.txt)\n"
            + "[📎 notes.pdf](attachments/notes.pdf)", log.Single(m => m.Kind == MessageKind.Human).Text);
        // Each AI got the picture as an image (re-encoded: JPEG, longest side 1568), the PDF as a document and the text
        // file as text, each once: GPT too, though Claude's reply before its own quotes the PDF's link.
        foreach (var reply in new[] { "Claude", "GPT" }.Select(ai => log.Single(m => m.Speaker == ai).Text))
        {
            Assert.Contains("what matters most here is photosynthesis", reply);
            Assert.Contains("Received: image/jpeg (JPEG 1568×1045); application/pdf", reply);
            Assert.Equal(2, reply[reply.IndexOf("Received: ")..].Split(';').Length);
        }
    }

    [Fact]
    public async Task PickingPastTheLimitsIsRefusedWithTheirMessage()
    {
        await TheApp.Ready("Claude");
        var page = await Page();
        string[] pdfs = [.. Enumerable.Range(1, 4).Select(i => Temp($"paper{i}.pdf", Pdf))];
        string[] notes = [.. Enumerable.Range(1, 8).Select(i => Temp($"note{i}.md", "# note"u8.ToArray()))];
        await Choose(page, "Choose File", Files(pdfs));
        await Tray(page, 3);
        await Choose(page, "Choose File", Files(notes));
        Assert.Equal([.. pdfs.Take(3).Concat(notes.Take(7)).Select(Path.GetFileName)], await Tray(page, 10));
        Assert.Contains("ZenrilioAI\nThe AIs read at most 3 PDFs in a message. \"paper4.pdf\" wasn't added.\n[OK]", Headless.Shown);
        Assert.Contains("ZenrilioAI\nA message can carry at most 10 pictures and files. \"note8.md\" wasn't added.\n[OK]", Headless.Shown);
        await Empty(page);
    }

    [Fact]
    public async Task WhatTheShareExtensionWroteIsTakenIntoTheComposerOnTheNextPoke()
    {
        await TheApp.Ready("Claude");
        var page = await Page();
        var (said, written) = await Sheet.ShareAsync([Temp("readme.txt", "words"u8.ToArray())]);
        Assert.Equal("There was nothing ZenrilioAI can take: it takes pictures and PDFs.", said);
        Assert.Empty(written);

        // The app doesn't open: the extension says so, and the batch waits until the app comes to the front.
        var system = UIApplication.SharedApplication.UrlOpener;
        UIApplication.SharedApplication.UrlOpener = null;
        try { (said, written) = await Sheet.ShareAsync([Temp("beach.png", Png(40, 30)), Temp("ticket.pdf", Pdf)]); }
        finally { UIApplication.SharedApplication.UrlOpener = system; }
        Assert.Equal("2 added to ZenrilioAI. Open ZenrilioAI to send them.", said);
        Assert.Equal([".ready", "00-beach.png", "01-ticket.pdf"], written.Select(Path.GetFileName));
        await TheApp.Settle();
        Assert.Empty(await Tray(page));
        await TheApp.Run(() => ((IWindow)Headless.Window).Resumed());
        await TheApp.Settle();
        Assert.Equal(["beach.jpg", "ticket.pdf"], await Tray(page, 2));
        Assert.False(Directory.Exists(Path.GetDirectoryName(written[0])));

        // The app opens (zenrilioai://share) and takes the batch at once; it confirms by showing it, over Settings too.
        await TheApp.Tab("settings");
        (said, written) = await Sheet.ShareAsync([Temp("sunset.png", Png(40, 30))]);
        Assert.Null(said);
        await TheApp.Settle();
        Assert.Same(page, await TheApp.Run(() => Shell.Current.CurrentPage));
        Assert.Equal(["beach.jpg", "ticket.pdf", "sunset.jpg"], await Tray(page, 3));
        await Empty(page);
    }

    static readonly byte[] Pdf = "%PDF-1.4\n%%EOF\n"u8.ToArray();

    static string Temp(string name, byte[] bytes)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("attach-").FullName, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Teal);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    static ImageButton Button(Page page, string name) => TheApp.All<ImageButton>(page).Single(b => SemanticProperties.GetDescription(b) == name);

    /// <summary>The discussion page, its tray emptied (through the chips' remove buttons).</summary>
    static async Task<DiscussionPage> Page()
    {
        var page = await TheApp.Run(() => (DiscussionPage)Shell.Current.CurrentPage);
        await Empty(page);
        return page;
    }

    /// <summary>Empties the tray with its own remove buttons, so no other message carries what a test left.</summary>
    static async Task Empty(Page page)
    {
        while (await TheApp.Run(() => Removers(page).FirstOrDefault()) is { } remove) Headless.Tap(remove);
    }

    static IEnumerable<Border> Removers(Page page) =>
        TheApp.All<Border>(page).Where(b => SemanticProperties.GetDescription(b)?.StartsWith("Remove ") == true);

    /// <summary>The names in the tray, once it holds <paramref name="count"/> (saves run off the main thread).</summary>
    static async Task<List<string>> Tray(Page page, int count = 0)
    {
        if (count > 0) await TheApp.Until(() => Removers(page).Count() >= count, $"{count} in the tray");
        return await TheApp.Run(() => Removers(page).Select(b => SemanticProperties.GetDescription(b)![7..]).ToList());
    }

    /// <summary>Picks the source from the paperclip's sheet, then answers the picker it shows.</summary>
    static async Task Choose(Page page, string source, Action<UIViewController> answer)
    {
        Headless.Answer(source);
        await TheApp.Run(() => Button(page, "Add a picture or file").SendClicked());
        await TheApp.Settle(100);
        await TheApp.Run(() => answer(Platform.GetCurrentUIViewController()!));
        await TheApp.Settle();
    }

    /// <summary>The document picker's answer; the system closes it.</summary>
    static Action<UIViewController> Files(params string[] paths) => shown =>
    {
        var picker = Assert.IsType<UIDocumentPickerViewController>(shown);
        picker.Delegate!.DidPickDocument(picker, [.. paths.Select(NSUrl.FromFilename)]);
        picker.DismissViewController(true, null);
    };

    static Action<UIViewController> Photos(params string[] paths) => shown =>
        Assert.IsType<Attach.PhotoPanel>(shown).ChildViewControllers.OfType<PHPickerViewController>().Single()
            .Pick([.. paths.Select(p => new PHPickerResult(new NSItemProvider(NSUrl.FromFilename(p))))]);
}

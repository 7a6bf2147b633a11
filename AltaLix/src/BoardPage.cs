namespace AltaLix;

/// <summary>
/// The referee's summary of the discussion. Its own tab so the list of
/// contributions stays free for the thinking-out-loud, while the decisions
/// still have a place of their own.
/// </summary>
public sealed class BoardPage : ContentPage
{
    readonly BoardView _view = new();

    public BoardPage()
    {
        Title = "Board";
        Theme.Bg(this, Theme.Page);
        Content = _view;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Start and Stop follow appearing, so the view listens to the engine only while shown and
        // catches up each time it returns.
        _view.Start();
    }

    protected override void OnDisappearing()
    {
        _view.Stop();
        base.OnDisappearing();
    }
}

/*
 * Starts the engine as the app is built, then makes each window and reports it leaving or
 * returning to the foreground through Foreground.
 */
namespace AltaLix;

public partial class App : Application
{
	public static event Action<bool>? Foreground;

	public App()
	{
		InitializeComponent();
		Engine.Start();
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		var window = new Window(new AppShell()) { Title = "ZenrilioAI" };
		// Stopped sends false and Resumed sends true; nothing is raised if no one subscribes.
		window.Stopped += (_, _) => Foreground?.Invoke(false);
		window.Resumed += (_, _) => Foreground?.Invoke(true);
		window.Width = 1180;
		window.Height = 800;
		window.MinimumWidth = 760;
		window.MinimumHeight = 560;
		return window;
	}
}

namespace AltaLix;

using System.Linq;
using Foundation;

/// Where our data goes. Usually that's `Library/Application Support/<bundle>`, but a build that
/// is *sandboxed* uses its container instead.
public static class AppData
{
	const string Suffix = "";

	/// What earlier builds wrote, and so what's copied over.
	static readonly string[] Kept =
	[
		"Discussions", "Deleted",
		"analyses", "attachments", "models", "rooms",
		"referee-boards.json", "guest-keys.json",
	];

	public static string Folder { get; } = Find();

	static string Find()
	{
		if (!Sandboxed)
		{
			var support = Path.Combine(Home, "Library", "Application Support", $"com.dalnevia.zenrilioai");
			Directory.CreateDirectory(support);
			return support;
		}

		if (Suffix.Length > 0)
		{
			var debug = Path.Combine(FileSystem.AppDataDirectory, "debug");
			Directory.CreateDirectory(debug);
			return debug;
		}
		return FileSystem.AppDataDirectory; // already our folder: the sandbox is ours.
	}

	/// Copy what an earlier sandboxed build wrote over to the unsandboxed folder, once. Someone who'd
	/// been using it shouldn't go from their discussions to nothing by updating.
	public static void MoveFromSandbox()
	{
		// Which old folder is read depends on whether Suffix is set.
		var old = Suffix.Length == 0
			? Path.Combine(Home, "Library", "Containers", $"com.dalnevia.zenrilioai", "Data", "Library")
			: Path.Combine(Home, "Library", "Application Support", $"com.dalnevia.zenrilioai");
		var marker = Path.Combine(Folder, ".moved-from-sandbox");
		// Runs only unsandboxed and at most once; the marker is written last, so a failed copy
		// retries next launch.
		if (Sandboxed || File.Exists(marker) || !Directory.Exists(old)) return;

		try
		{
			foreach (var kept in Kept)
			{
				var from = Path.Combine(old, kept);
				var to = Path.Combine(Folder, kept);
				// Existing files are never overwritten, so anything already in the new folder wins
				// and a rerun is harmless.
				if (Directory.Exists(from)) CopyFolder(from, to);
				else if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
			}

			var prefs = Path.Combine(old, "Preferences", $"com.dalnevia.zenrilioai.plist");
			if (Suffix.Length == 0 && File.Exists(prefs))
			{
				var values = NSMutableDictionary.FromFile(prefs);
				if (values is not null)
				{
					var defaults = NSUserDefaults.StandardUserDefaults;
					// Keys starting with NS are skipped, and only keys still unset here are filled
					// in.
					foreach (var key in values.Keys
						.Select(k => k.ToString()).OfType<string>()
						.Where(k => !k.StartsWith("NS", StringComparison.Ordinal)))
						if (defaults[key] is null) defaults[key] = values[key];
				}
			}

			File.WriteAllText(marker, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} copied from {old}\n");
		}
		catch (Exception ex)
		{
			// Failures are logged, not rethrown, and leave no marker.
			File.AppendAllText(Path.Combine(Folder, "move-from-sandbox.txt"),
				$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}\n");
		}
	}

	static void CopyFolder(string from, string to)
	{
		Directory.CreateDirectory(to);
		// Symbolic links are skipped, both files and folders.
		foreach (var file in Directory.GetFiles(from).Where(f => new FileInfo(f).LinkTarget is null))
		{
			var target = Path.Combine(to, Path.GetFileName(file));
			if (!File.Exists(target)) File.Copy(file, target);
		}
		foreach (var folder in Directory.GetDirectories(from).Where(d => new DirectoryInfo(d).LinkTarget is null))
			CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
	}

	/// <summary>
	/// Sandboxing is detected by this environment variable being set.
	/// </summary>
	static bool Sandboxed => Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID") is not null;

	static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SymposiumAI;

namespace AltaLix;

// One place for everything Zenrilio-specific that isn't generic navigation:
// exact palette pairs, spacing scale, and stage-aware colour picking. The
// palette is template-faithful (Primary #4B2BC8 etc.) and works unchanged on
// iOS and macOS because Maui backs each pair with the platform's appearance-
// aware colour (UIKit dynamic / NSColor effectiveAppearance).
public static class Theme
{
	// Template spacing tokens (search.html), in device points.
	public const double Gutter = 16;  // horizontal page gutter
	public const double Gap = 8;      // g
	public const double Space = 14;   // default vertical breath
	public const double Corner = 10;  // radius-md
	/// <summary>The body font family; null is the platform's own (no font is registered).</summary>
	public const string? Body = null;

	/// <summary>
	/// Fully qualified because this class's own Color method hides the Color type name inside
	/// expressions.
	/// </summary>
	static Pair P(string light, string dark) => new(Microsoft.Maui.Graphics.Color.FromArgb(light), Microsoft.Maui.Graphics.Color.FromArgb(dark));

	/// <summary>
	/// Kind is checked before speaker, so council notes and interjections ignore who spoke. Speaker
	/// names match exactly and case-sensitively; an unknown name gets Error only for error
	/// messages, else Text.
	/// </summary>
	public static Pair For(string speaker, MessageKind kind = MessageKind.Chat) => kind switch
	{
		MessageKind.CouncilNote => Accent,
		MessageKind.Interjection => Muted,
		_ => speaker switch
		{
			"Claude" => Claude,
			"GPT" => Gpt,
			"Gemini" => Gemini,
			"Grok" => Grok,
			"Perplexity" => Perplexity,
			"Mistral" => Mistral,
			"DeepSeek" => DeepSeek,
			_ => kind == MessageKind.Error ? Error : Text,
		},
	};

	// Binds a light/dark pair to a colour property so it follows the app theme.
	public static T Color<T>(this T view, BindableProperty property, Pair pair) where T : BindableObject
	{
		// Returning the view lets Fg, Bg and Color calls chain on one element.
		view.SetAppThemeColor(property, pair.Light, pair.Dark);
		return view;
	}

	public static Label Fg(this Label label, Pair pair) => label.Color(Label.TextColorProperty, pair);

	public static T Bg<T>(this T view, Pair pair) where T : VisualElement => view.Color(VisualElement.BackgroundColorProperty, pair);

	// Template palette, pixel-exact (files/app/themes.css index.html:98-143).
	public static readonly Pair Page = P("#FFFFFF", "#121214");
	public static readonly Pair Surface = P("#F4F3F8", "#1E1E22");
	public static readonly Pair Text = P("#16161A", "#ECECF1");
	public static readonly Pair Muted = P("#76767E", "#9A9AA4");
	public static readonly Pair Line = P("#E2E1EA", "#33333A");
	public static readonly Pair Accent = P("#4B2BC8", "#A99BF2");
	public static readonly Pair Error = P("#B3261E", "#FF8A80");
	// Template user-bubble fill (index.html:123) + its text colour.
	public static readonly Pair Bubble = P("#4B2BC8", "#5B45D6");
	/// <summary>
	/// White in both appearances; kept as a pair so it still goes through the same theme helpers.
	/// </summary>
	public static readonly Pair OnAccent = P("#FFFFFF", "#FFFFFF");
	// Template card fills (index.html:88) vs code-block round fill.
	public static readonly Pair Card = P("#F3F2F7", "#1F1F24");
	public static readonly Pair Code = P("#E6E4EF", "#2C2C33");
	public static readonly Pair ErrorCard = P("#FCEEEE", "#2E1C1C");
	public static readonly Pair Warning = P("#9A6700", "#E3B341");

	/// <summary>
	/// Per-assistant accents; For picks these by exact speaker name, so a renamed assistant falls
	/// back to Text.
	/// </summary>
	public static readonly Pair Claude = P("#B4532A", "#E8956F");
	public static readonly Pair Gpt = P("#0E7A5F", "#4CC9A4");
	public static readonly Pair Gemini = P("#2459C9", "#7FA7F7");
	public static readonly Pair Grok = P("#5B3FB0", "#B9A6F0");
	public static readonly Pair Perplexity = P("#3A731C", "#9BD37A");
	public static readonly Pair Mistral = P("#925A06", "#F2C14E");
	public static readonly Pair DeepSeek = P("#475569", "#A5B4C8");

	public sealed record Pair(Color Light, Color Dark);
}

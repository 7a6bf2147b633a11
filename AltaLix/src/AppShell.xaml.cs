using Microsoft.Maui.Controls;
using SymposiumAI;

namespace AltaLix;

public partial class AppShell : Shell
{
	public AppShell()
	{
		// Tabs exist only after this; tabs beyond the three symbols get no icon.
		InitializeComponent();

		// One SF Symbol per tab, in the tab bar's order.
		if (Items.FirstOrDefault() is { } tabs)
			foreach (var (tab, name) in tabs.Items.Zip(new[]
			{
				"bubble.left.and.bubble.right", "clock.arrow.circlepath", "gearshape",
			}))
				tab.Icon = Icons.Sf(name, 22);
	}
}

using System;

namespace AltaLix;

// Runtime-assigned hooks for the Mac menu commands. Each is assigned later by
// a view and read by the menu builder with whatever the current values are.
public static class MacCommands
{
	// Must mirror what the send button and composer compute: editor text trimmed
	// nonempty, not sending/finishing, and a discussion ready to receive it.
	public static Func<bool> CanSend;

	/// <summary>
	/// Null until a view assigns it, and the last assignment wins, so readers must null-check
	/// before invoking.
	/// </summary>
	public static Action Send;

	public static Action NewDiscussion;

	public static Action Find;

	public static Action Settings;

	// Crow's Nest
	public static Action Board;
}

using System;

namespace GuiKit
{
	/// <summary>
	/// What a command target reports for a command id. 0 means the target has no handler for it.
	/// Enabled, Disabled, Checked and Hidden are the bits; the other names are the aliases the
	/// handlers use for them (a checked command is also enabled).
	/// </summary>
	[Flags]
	public enum CommandState
	{
		Enabled = 1,
		Disabled = 2,
		Checked = 4 | Enabled,
		Hidden = 8,

		Supported = Enabled,
		Normal = Enabled,
		Default = Enabled,
		Active = Enabled,
		Visible = Enabled,
		Updating = Enabled,
		Unticked = Enabled,
		CheckedOff = Enabled,
		Ticked = Checked,
		CheckedOn = Checked,
		Deactivated = Disabled,
		Hide = Hidden,
	}
}

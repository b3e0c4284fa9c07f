namespace GuiKit.Composited
{
	/// <summary>
	/// UI Automation property ids (UIA_*PropertyId) answered by AutomationPeer.
	/// </summary>
	public enum AutomationProperty
	{
		ProcessId = 30002,
		ControlType = 30003,
		Name = 30005,
		AcceleratorKey = 30006,
		AccessKey = 30007,
		HasKeyboardFocus = 30008,
		IsKeyboardFocusable = 30009,
		IsEnabled = 30010,
		AutomationId = 30011,
		ClassName = 30012,
		HelpText = 30013,
		IsControlElement = 30016,
		IsContentElement = 30017,
		IsOffscreen = 30022,
		FrameworkId = 30024,
	}
}

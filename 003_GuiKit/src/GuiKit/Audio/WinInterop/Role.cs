namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// ERole.
	/// </summary>
	public enum Role {
		Console = 0,
		Multimedia = 1,
		Communications = 2,
	}
}

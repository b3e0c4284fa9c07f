namespace GuiKit.WinInterop
{
	/// <summary>
	/// Receives the WM_MEASUREITEM sent while an owner-drawn control is being created.
	/// </summary>
	public interface IMeasureItemHook
	{
		void OnMeasureItem(ref Win32.MEASUREITEMSTRUCT info);
	}
}

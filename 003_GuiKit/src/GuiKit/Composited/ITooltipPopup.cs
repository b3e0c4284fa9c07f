namespace GuiKit.Composited
{
	/// <summary>
	/// The popup a host shows tooltips in.
	/// </summary>
	public interface ITooltipPopup
	{
		void Present(View fromView, TooltipInfo info);

		void Hide();
	}
}

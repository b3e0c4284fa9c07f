/// <summary>
/// A toggle image button with a left margin of 5, no keyboard focus and a localized tooltip. A
/// click looks up the nearest enclosing GroupedListBase and passes this button to its
/// ToggleItemChecked, and does nothing when there is none. Pointer events from subviews are
/// ignored.
/// </summary>
sealed class ActionButton : ImageToggleButton
{
	public ActionButton() : base(Localizer.Localize(StringTable2.Get(-1952087008)), StringTable2.Get(-1952086825))
	{
		MarginLeft = 5;
		TakesFocus = false;
		TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.Get(-1952086803)), Localizer.Localize(StringTable2.Get(-1952118412)));
	}

	public override void OnClick()
	{
		var list = SuperviewOfType<GroupedListBase>();
		if (list == null)
			return;
		list.ToggleItemChecked(this);
	}

	protected override void OnSubViewPointerEvent(GuiKit.Composited.View view, GuiKit.PointerEvent e, int index, GuiKit.Vector position)
	{
	}
}

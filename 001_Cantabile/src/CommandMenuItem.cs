/*
 * Menu listing the basic colours for a ColorTarget, with an optional leading Auto entry. Each
 * entry is a ColorMenuItem that carries one BasicColor. When the menu opens, the entries are
 * enabled and the one matching the target's current colour is checked; if no target is set, all
 * entries are disabled and unchecked instead. Clicking an entry writes its colour to the target.
 * Labels come from the static ColorNames table, indexed by the colour's numeric value.
 */
using System;
using System.Linq;
using GuiKit;
using Cantabile;

public sealed class CommandMenuItem : Menu
{
    public sealed class ColorMenuItem : MenuItem
    {
		BasicColor _color;

        /// <summary>
        /// A null title falls back to ColorNames at the colour's numeric value. For example, colour
        /// value 3 takes ColorNames[3], the orange label.
        /// </summary>
        public ColorMenuItem(BasicColor color, string title) : base(title != null ? title : ColorNames[(int)color])
        {
            SetColor(color);
        }
		
		public BasicColor GetColor()
		{
			return _color;
		}

		void SetColor(BasicColor value)
		{
			_color = value;
		}
    }
	
	ColorTarget _colorTarget;

	/// <summary>
	/// Colour submenu for target: one item per colour from Default on; includeAuto adds a first
	/// item for BasicColor.Auto titled autoTitle. A null title gives the standard menu title.
	/// </summary>
	public CommandMenuItem(ColorTarget colorTarget, string title, bool includeAuto, string autoTitle)
		: base(title ?? Strings.BasicColorMenu_Title.Localize())
	{
		_colorTarget = colorTarget;
		if (includeAuto)
			Items.Add(new ColorMenuItem(BasicColor.Auto, autoTitle ?? ColorNames[0]));
		// The index i is used both as the colour value and as the ColorNames index, so
		// BasicColor's numbering has to follow the table's order. The first item of this loop uses
		// ColorNames[0], the Auto label.
		for (int i = 0; i < ColorNames.Length; i++)
			Items.Add(new ColorMenuItem((BasicColor)i, null));
	}
	
	public ColorTarget GetColorTarget()
	{
		return _colorTarget;
	}
	
	public void SetColorTarget(ColorTarget value)
	{
		_colorTarget = value;
	}
	
    public override void OnMenuOpening()
    {
        base.OnMenuOpening();
        // Only ColorMenuItem entries are updated. The state is recomputed on each opening, so it
        // reflects changes made elsewhere to the target's colour.
        foreach (var i in Items.OfType<ColorMenuItem>())
        {
            if (_colorTarget != null)
            {
                i.Enabled = true;
                i.Checked = i.GetColor() == _colorTarget.Color;
                continue;
            }

            i.Enabled = false;
            i.Checked = false;
        }
    }

    public override void OnContainedItemClicked(GuiKit.MenuItem item)
    {
        // The hard cast relies on the constructor adding only ColorMenuItem entries.
        var i = (ColorMenuItem)item;
        _colorTarget.Color = i.GetColor();
    }

	/// <summary>
	/// Filled once when the type is initialized, so the 15 labels come from whichever string table
	/// Localize has loaded at that moment. Auto comes first.
	/// </summary>
	public static string[] ColorNames = new String[]
	{
		Strings.BasicColorMenu_Auto.Localize(),
		Strings.BasicColorMenu_Red.Localize(),
		Strings.BasicColorMenu_Brown.Localize(),
		Strings.BasicColorMenu_Orange.Localize(),
		Strings.BasicColorMenu_Yellow.Localize(),
		Strings.BasicColorMenu_Lime.Localize(),
		Strings.BasicColorMenu_Green.Localize(),
		Strings.BasicColorMenu_Mint.Localize(),
		Strings.BasicColorMenu_Teal.Localize(),
		Strings.BasicColorMenu_Cyan.Localize(),
		Strings.BasicColorMenu_Indigo.Localize(),
		Strings.BasicColorMenu_Blue.Localize(),
		Strings.BasicColorMenu_Purple.Localize(),
		Strings.BasicColorMenu_Pink.Localize(),
		Strings.BasicColorMenu_Magenta.Localize(),
	};
}

/*
 * Builds a help menu on top of a TextInsertMenu that gets its text target from a Func<TextBase>,
 * and rewrites marked entry text before it is inserted. The constructor fills the menu from a
 * fixed list of insertable entries, separators, an editor submenu and a final item that opens a
 * web address. When an entry is chosen, GetInsertText takes the base text and, if it begins with a
 * marker, rebuilds it piece by piece.
 */
using System;
using System.Linq;
using System.Text;
using GuiKit;
using GuiKit.Forms;

public sealed class HelpMenu : TextInsertMenu
{
	// Methods

	public HelpMenu(Func<TextBase> a) : base(a)
	{
		InitItems = HelpMenu.CreateItems();
	}

	/// <summary>
	/// Text that does not begin with the marker is returned unchanged. Otherwise each plain run
	/// between markers goes through a format string, and the content between each marker and its
	/// closing delimiter is copied as is, followed by a space.
	/// </summary>
	protected override string GetInsertText(MenuEntry a)
	{
		string b = base.GetInsertText(a);
		if (b.StartsWith(StringTable2.cca(-1952175154)))
		{
			StringBuilder stringBuilder = new StringBuilder();
			int i = 0;
			int num;

			while ((num = b.IndexOf(StringTable2.cca(-1952175154), i)) >= 0)
			{
				if (num > i)
				{
					stringBuilder.AppendFormat(StringTable2.cca(-1952175167), b.Substring(i, num - i));
				}

				// Skips the two characters at the marker's position; the content starts after them
				// and runs up to the next closing delimiter, and the scan resumes just past that
				// delimiter.
				num += 2;
				int num2 = b.IndexOf(StringTable2.cca(-1952131717), num);
				stringBuilder.Append(b, num, num2 - num);
				stringBuilder.Append(' ');
				i = num2 + 1;
			}

			// Any trailing plain run after the last closing delimiter is formatted the same way as
			// the runs between markers.
			if (i < b.Length)
			{
				stringBuilder.AppendFormat(StringTable2.cca(-1952175167), b.Substring(i, b.Length - i));
			}

			return stringBuilder.ToString();
		}

		return b;
	}

	private static MenuBase[] CreateItems()
	{
		return new MenuBase[]
		{
			new MenuEntry(StringTable2.cca(-1952175116), StringTable2.cca(-1952175125), true),
			new MenuSeparator(),
			new MenuEntry(StringTable2.cca(-1952175220), Localizer.Localize(StringTable2.cca(-1952175232)), true),
			new MenuEntry(StringTable2.cca(-1952175187), Localizer.Localize(StringTable2.cca(-1952175199)), true),
			new MenuSeparator(),
			new MenuEntry(StringTable2.cca(-1952176048), StringTable2.cca(-1952176004), true),
			new MenuSeparator(),
			new MenuEntry(StringTable2.cca(-1952176021), StringTable2.cca(-1952176101), true),
			new MenuEntry(StringTable2.cca(-1952176069), StringTable2.cca(-1952176087), true),
			new MenuEntry(StringTable2.cca(-1952175918), StringTable2.cca(-1952175877), true),
			new MenuEntry(StringTable2.cca(-1952175976), StringTable2.cca(-1952175985), true),
			new MenuEntry(StringTable2.cca(-1952175965), StringTable2.cca(-1952175786), true),
			new MenuEntry(StringTable2.cca(-1952175765), StringTable2.cca(-1952175845), true),
			new MenuEntry(StringTable2.cca(-1952175827), StringTable2.cca(-1952175651), true),
			new MenuEntry(StringTable2.cca(-1952175628), StringTable2.cca(-1952175637), true),
			new MenuEntry(StringTable2.cca(-1952175736), StringTable2.cca(-1952175704), true),
			new MenuEntry(StringTable2.cca(-1952174510), StringTable2.cca(-1952174470), true),
			new MenuEntry(StringTable2.cca(-1952174564), StringTable2.cca(-1952174592), true),
			new MenuEntry(StringTable2.cca(-1952174379), StringTable2.cca(-1952174340), true),
			new MenuSeparator(),
			EditorMenus.CreateMenu(null, StringTable2.cca(-1952174435)),
			new MenuSeparator(),
			new MenuItem(StringTable2.cca(-1952174453), null)
			{
				Clicked = new Action<MenuItem>(a => Platform.OpenURL(StringTable2.cca(-1952175351)))
			}
		};
	}
}

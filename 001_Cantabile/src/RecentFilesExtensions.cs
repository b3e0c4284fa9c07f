/*
 * Keeps a most-recent-first list of at most ten file paths and turns it into menu entries.
 * AddRecent moves or inserts a path at the front. BuildRecentMenu removes earlier recent-file
 * items, then inserts one item per path, or one disabled placeholder when the list is empty, at
 * the chosen position. Titles include the directory only when a file name is shared by more than
 * one path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuiKit;

public static class RecentFilesExtensions
{
	sealed class RecentFileMenuItem : MenuItem
	{
		string path;
		Action<string> onClick;

		public RecentFileMenuItem() :
			base(Localizer.Localize(StringTable2.cca(-1952154009)), null)
		{
			path = null;
			Enabled = false;
		}
		public RecentFileMenuItem(int n, string v, Action<string> c, bool l) :
			base(null, null)
		{
			if (l)
				Title = string.Format(StringTable2.cca(-1952154099), (n + 1) % 10, Path.GetFileNameWithoutExtension(v), Path.GetDirectoryName(v));
			else
				Title = string.Format(StringTable2.cca(-1952154056), (n + 1) % 10, Path.GetFileNameWithoutExtension(v));

			path = v;
			onClick = c;
		}
		~RecentFileMenuItem()
		{
		}
		protected override void OnClicked()
		{
			onClick.Invoke(path);
		}
	}

	public static void AddRecent(this List<string> list, string file)
	{
		string path;

		if ((path = file) == null)
			return;

		// Removing equal entries first keeps each path only once; the comparison is exact and
		// case-sensitive.
		list.RemoveAll(r => r == path);
		list.Insert(0, path);

		// Trims from index 10 onward, so at most ten paths remain.
		while (list.Count > 10)
			list.RemoveAt(10);
	}
	public static void BuildRecentMenu(this List<string> list, Menu menu, MenuBase insertBefore, Action<string> onSelect)
	{
		menu.Items.RemoveAll(r => r is RecentFileMenuItem);

		int i = insertBefore == null ? menu.Items.Count : menu.Items.IndexOf(insertBefore);

		if (list.Count == 0)
			menu.Items.Insert(i, new RecentFileMenuItem());
		else
		{
			IEnumerable<string> dupes;
			int j;

			// Names are compared without extension and case-insensitively. For example, a/Song.x
			// and b/song.x both count as "Song", so both entries show their folder.
			dupes = list.Select(by => Path.GetFileNameWithoutExtension(by))
				.GroupBy(x => x, StringComparer.CurrentCultureIgnoreCase)
				.Where(a => a.Count() > 1)
				.Select(group => group.Key);

			j = 0;

			// j++ inside the lambda numbers the items in list order as Select enumerates them.
			ListHelper.InsertRange<MenuBase>(menu.Items, i, list.Select(c => new RecentFileMenuItem(j++, c, onSelect, dupes.Contains(Path.GetFileNameWithoutExtension(c), StringComparer.CurrentCultureIgnoreCase))));
		}
	}
}

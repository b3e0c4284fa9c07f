using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
	/// <summary>
	/// A set of keyboard shortcuts: finds the command for a pressed key and shows each command's
	/// key beside its menu items.
	/// </summary>
	public class ShortcutKeys : List<ShortcutKey>
	{
		public ShortcutKeys(IEnumerable<ShortcutKey> keys)
		{
			if (keys != null)
				AddRange(keys);
		}

		/// <summary>
		/// The shortcut pressed by key, or null.
		/// </summary>
		public ShortcutKey Find(Key key)
		{
			int token = ShortcutKey.TokenOf(key);
			return token == 0 ? null : this.FirstOrDefault(x => x.Token == token);
		}

		/// <summary>
		/// The key text of the shortcut that runs command (in context, when given), or "".
		/// </summary>
		public string GetCommandDescription(string command, string context)
		{
			string id = context == null ? command : context + "|" + command;
			var sk = this.FirstOrDefault(x => x.id == id && x.Token != 0);
			return sk == null ? string.Empty : sk.DisplayKey;
		}

		/// <summary>
		/// Writes each item's shortcut after a tab in its title, through the whole menu tree
		/// (clear: only remove the shortcut texts).
		/// </summary>
		public void UpdateMenu(Menu menu, bool clear)
		{
			if (menu == null)
				return;
			foreach (var item in menu.Items)
			{
				if (item is Menu sub)
				{
					UpdateMenu(sub, clear);
				}
				else if (item is MenuItem mi && mi.Title != null)
				{
					int tab = mi.Title.IndexOf('\t');
					string title = tab < 0 ? mi.Title : mi.Title.Substring(0, tab);
					var sk = clear || mi.CommandId == null ? null : this.FirstOrDefault(x => x.id == mi.CommandId && x.Token != 0);
					mi.Title = sk == null ? title : title + "\t" + sk.DisplayKey;
				}
			}
		}
	}
}

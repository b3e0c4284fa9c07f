using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
	/// <summary>
	/// Commands switched off for the licensed edition, one by one or by context (an id written
	/// "context|name" belongs to that context). Dispatchers hide and refuse them, FilterMenu takes
	/// their items out of a menu.
	/// </summary>
	public static class CommandAuth
	{
		static readonly HashSet<string> s_commands = new HashSet<string>(StringComparer.Ordinal);
		static readonly HashSet<string> s_contexts = new HashSet<string>(StringComparer.Ordinal);

		public static void DisableCommand(string command)
		{
			if (command != null)
				s_commands.Add(command);
		}

		public static void DisableContext(string context)
		{
			if (context != null)
				s_contexts.Add(context);
		}

		public static bool IsCommandAuthorized(string command)
		{
			if (string.IsNullOrEmpty(command))
				return true;
			if (s_commands.Contains(command))
				return false;

			int bar = command.IndexOf('|');
			return bar < 0 || !s_contexts.Contains(command.Substring(0, bar));
		}

		/// <summary>
		/// Removes, through the whole menu tree, the items whose command is not authorized.
		/// </summary>
		public static void FilterMenu(Menu menu)
		{
			if (menu == null)
				return;

			foreach (var item in menu.Items.ToList())
			{
				if (item is Menu sub)
					FilterMenu(sub);
				else if (item is MenuItem mi && !IsCommandAuthorized(mi.CommandId))
					menu.Items.Remove(item);
			}
		}
	}
}

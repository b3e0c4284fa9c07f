using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace GuiKit
{
	/// <summary>
	/// A keyboard shortcut: the key combination as text ("Ctrl+Shift+F5", "=", "Space") and the
	/// command it runs. A command id written "context|name" gives the shortcut that context.
	/// </summary>
	[DataContract]
	public class ShortcutKey
	{
		const int ShiftBit = 1, ControlBit = 2, AltBit = 4;

		static readonly Dictionary<string, int> s_names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Backspace", 0x08 }, { "Back", 0x08 }, { "Tab", 0x09 }, { "Enter", 0x0D }, { "Return", 0x0D }, { "Pause", 0x13 },
			{ "Escape", 0x1B }, { "Esc", 0x1B }, { "Space", 0x20 }, { "PageUp", 0x21 }, { "PageDown", 0x22 }, { "End", 0x23 },
			{ "Home", 0x24 }, { "Left", 0x25 }, { "Up", 0x26 }, { "Right", 0x27 }, { "Down", 0x28 }, { "Insert", 0x2D },
			{ "Delete", 0x2E }, { "Del", 0x2E }, { "Multiply", 0x6A }, { "Add", 0x6B }, { "Subtract", 0x6D }, { "Decimal", 0x6E },
			{ "Divide", 0x6F },
		};

		public ShortcutKey()
		{
		}

		public ShortcutKey(string key, string id)
		{
			Key = key;
			this.id = id;
		}

		public ShortcutKey(ShortcutKey other)
		{
			Key = other.Key;
			id = other.id;
		}

		/// <summary>
		/// The command run by the shortcut.
		/// </summary>
		[DataMember(Name = "id")]
		public string id;

		[DataMember(Name = "key")]
		public string Key { get; set; }

		/// <summary>
		/// The context part of the command id ("context|name"), or null.
		/// </summary>
		public string Context
		{
			get
			{
				int bar = id == null ? -1 : id.IndexOf('|');
				return bar < 0 ? null : id.Substring(0, bar);
			}
		}

		/// <summary>
		/// The key combination as a number (virtual key | modifier bits &lt;&lt; 8), 0 when Key does
		/// not parse: two shortcuts with the same token are pressed the same way.
		/// </summary>
		public int Token => ParseKeyToToken(Key);

		public string DisplayKey => Key ?? string.Empty;

		public static int TokenOf(Key key)
		{
			return key == null ? 0 : (key.KeyCode & 0xFF) | ((int)key.Modifiers & 7) << 8;
		}

		public static int ParseKeyToToken(string text)
		{
			if (string.IsNullOrEmpty(text))
				return 0;
			// The last part is the key ("Ctrl++" ends in the plus key).
			int split = text.Length > 1 ? text.LastIndexOf('+', text.Length - 2) : -1;
			int mods = 0;
			foreach (var m in split > 0 ? text.Substring(0, split).Split('+') : new string[0])
			{
				switch (m.Trim().ToLowerInvariant())
				{
					case "ctrl": case "control": mods |= ControlBit; break;
					case "shift": mods |= ShiftBit; break;
					case "alt": mods |= AltBit; break;
					default: return 0;
				}
			}
			int vk = KeyCode(text.Substring(split + 1).Trim());
			return vk == 0 ? 0 : vk | mods << 8;
		}

		static int KeyCode(string name)
		{
			int vk;
			if (name.Length == 0)
				return 0;
			if (s_names.TryGetValue(name, out vk))
				return vk;
			if (name.Length == 1)
			{
				char c = char.ToUpperInvariant(name[0]);
				if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z'))
					return c;
				// Punctuation keys are named by the character they type.
				short scan = VkKeyScanW(name[0]);
				return scan == -1 ? 0 : scan & 0xFF;
			}
			if (name.StartsWith("Num", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(3), out vk) && vk >= 0 && vk <= 9)
				return 0x60 + vk;
			if ((name[0] == 'F' || name[0] == 'f') && int.TryParse(name.Substring(1), out vk) && vk >= 1 && vk <= 24)
				return 0x6F + vk;
			return 0;
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern short VkKeyScanW(char ch);

		public override bool Equals(object obj)
		{
			var other = obj as ShortcutKey;
			return other != null && other.id == id && other.Token == Token;
		}

		public override int GetHashCode()
		{
			return (id == null ? 0 : id.GetHashCode()) ^ Token;
		}
	}
}

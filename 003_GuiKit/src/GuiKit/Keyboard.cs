using System;
using System.Runtime.InteropServices;

namespace GuiKit
{
	/// <summary>
	/// Keyboard state and the translation of Win32 keyboard messages into <see cref="Key"/>s.
	/// </summary>
	public static class Keyboard
	{
		const uint WM_KEYDOWN = 0x100;
		const uint WM_KEYUP = 0x101;
		const uint WM_CHAR = 0x102;
		const uint WM_SYSKEYDOWN = 0x104;
		const uint WM_SYSKEYUP = 0x105;
		const uint WM_SYSCHAR = 0x106;
		const uint MAPVK_VK_TO_CHAR = 2;
		const uint KEYEVENTF_KEYUP = 2;

		[DllImport("user32.dll")]
		static extern short GetKeyState(int nVirtKey);

		[DllImport("user32.dll")]
		static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

		[DllImport("user32.dll")]
		static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

		/// <summary>
		/// Letter keys under the names the editors use.
		/// </summary>
		public static class Keys
		{
			public const int C = 'C';
			public const int V = 'V';
			public const int X = 'X';
			public const int Y = 'Y';
			public const int Z = 'Z';
			public const int UpArrow = 0x26;
			public const int DownArrow = 0x28;
			public const int Delete = 0x2E;
		}

		/// <summary>
		/// True while the key (or mouse button, VK_LBUTTON = 1, VK_RBUTTON = 2) is down, as of the
		/// message being handled.
		/// </summary>
		public static bool IsKeyPressed(int virtualKey)
		{
			return GetKeyState(virtualKey) < 0;
		}

		public static bool IsLetterPressed(char letter)
		{
			return IsKeyPressed(char.ToUpperInvariant(letter));
		}

		public static KeyModifier CurrentModifiers
		{
			get
			{
				var m = KeyModifier.None;
				if (IsKeyPressed(KeyCode.Shift))
					m |= KeyModifier.Shift;
				if (IsKeyPressed(KeyCode.Control))
					m |= KeyModifier.Control;
				if (IsKeyPressed(KeyCode.Alt))
					m |= KeyModifier.Alt;
				return m;
			}
		}

		/// <summary>
		/// Builds the Key for a WM_(SYS)KEYDOWN, WM_(SYS)KEYUP or WM_(SYS)CHAR message; any other
		/// message gives null.
		/// </summary>
		public static Key KeyFromMessage(uint message, IntPtr wParam, IntPtr lParam)
		{
			var key = new Key { Modifiers = (KeyModifiers)(int)CurrentModifiers };
			int code = (int)wParam.ToInt64();
			switch (message)
			{
				case WM_KEYDOWN:
				case WM_SYSKEYDOWN:
					key.EventKind = KeyEventKind.Down;
					// Bit 30 of lParam is the previous key state: set for auto-repeat.
					key.IsRepeat = (lParam.ToInt64() & 0x40000000) != 0;
					break;
				case WM_KEYUP:
				case WM_SYSKEYUP:
					key.EventKind = KeyEventKind.Up;
					break;
				case WM_CHAR:
				case WM_SYSCHAR:
					key.EventKind = KeyEventKind.Character;
					key.CharCode = (char)code;
					key.Characters = key.CharCode.ToString();
					return key;
				default:
					return null;
			}
			key.KeyCode = code;
			key.CharCode = (char)(MapVirtualKeyW((uint)code, MAPVK_VK_TO_CHAR) & 0xFFFF);
			return key;
		}

		/// <summary>
		/// Synthesizes a press and release of a named hot key ("hk_up", "hk_key_enter"...). Names
		/// without a key are ignored.
		/// </summary>
		public static void SendKey(string name)
		{
			bool shift = false;
			int vk;
			switch (name)
			{
				case "hk_back": vk = GuiKit.Keys.Escape; break;
				case "hk_up": vk = GuiKit.Keys.Up; break;
				case "hk_down": vk = GuiKit.Keys.Down; break;
				case "hk_left": vk = GuiKit.Keys.Left; break;
				case "hk_right": vk = GuiKit.Keys.Right; break;
				case "hk_next": vk = GuiKit.Keys.Tab; break;
				case "hk_prev": vk = GuiKit.Keys.Tab; shift = true; break;
				case "hk_key_enter": vk = GuiKit.Keys.Enter; break;
				case "hk_key_delete": vk = GuiKit.Keys.Delete; break;
				case "hk_key_home": vk = GuiKit.Keys.Home; break;
				case "hk_key_end": vk = GuiKit.Keys.End; break;
				case "hk_key_nextpage": vk = GuiKit.Keys.PageDown; break;
				case "hk_key_prevpage": vk = GuiKit.Keys.PageUp; break;
				default: return;
			}
			if (shift)
				keybd_event((byte)GuiKit.Keys.Shift, 0, 0, UIntPtr.Zero);
			keybd_event((byte)vk, 0, 0, UIntPtr.Zero);
			keybd_event((byte)vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
			if (shift)
				keybd_event((byte)GuiKit.Keys.Shift, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
		}
	}
}

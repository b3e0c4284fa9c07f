/*
 * Wraps the native hot key control and converts its packed value to and from text. Reading Key
 * asks the control for a word whose low byte is the virtual key and next byte the modifier flags,
 * and Format turns that into text. Writing Key runs TryParse, which splits off modifiers and finds
 * the key code by trying every code through KeyName, so reading and writing share one naming
 * scheme. Change notifications reach WndProc as reflected command messages and raise Changed
 * through OnChanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native hot key control. Key holds the pressed combination as text such as "Ctrl+Shift+F5"
	/// or "=", or null when empty.
	/// </summary>
	public class HotKeyField : Control
	{
		const uint HKM_SETHOTKEY = 0x0401, HKM_GETHOTKEY = 0x0402;
		const int HOTKEYF_SHIFT = 1, HOTKEYF_CONTROL = 2, HOTKEYF_ALT = 4;
		const uint WM_COMMAND_REFLECTED = 0x1C00 + 0x0111;
		const int EN_CHANGE = 0x0300;
		const string Ctrl = "Ctrl", Shift = "Shift", Alt = "Alt";

		/// <summary>
		/// Keys with fixed names; KeyName checks these before its range rules, so they win over the
		/// character lookup.
		/// </summary>
		static readonly Dictionary<int, string> names = new Dictionary<int, string>
		{
			{ 0x08, "Backspace" }, { 0x09, "Tab" }, { 0x0D, "Enter" }, { 0x13, "Pause" }, { 0x1B, "Escape" }, { 0x20, "Space" },
			{ 0x21, "PageUp" }, { 0x22, "PageDown" }, { 0x23, "End" }, { 0x24, "Home" }, { 0x25, "Left" }, { 0x26, "Up" },
			{ 0x27, "Right" }, { 0x28, "Down" }, { 0x2D, "Insert" }, { 0x2E, "Delete" }, { 0x6A, "Multiply" }, { 0x6B, "Add" },
			{ 0x6D, "Subtract" }, { 0x6E, "Decimal" }, { 0x6F, "Divide" },
		};

		public Action Changed;

		public HotKeyField()
		{
			CreateNative("msctls_hotkey32", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_TABSTOP, Win32.WS_EX_CLIENTEDGE);
		}

		public string Key
		{
			get
			{
				// Low byte is the key, next byte the modifiers: Ctrl+Shift+F5 reads as 0x0374 (key
				// 0x74, flags 2|1 = 3).
				int v = SendMessage(HKM_GETHOTKEY, IntPtr.Zero, IntPtr.Zero).ToInt32();
				return Format(v & 0xFF, (v >> 8) & 0xFF);
			}
			set
			{
				int vk, mods;
				// Text that does not parse sets 0, which empties the control, and the getter then
				// returns null.
				if (!TryParse(value, out vk, out mods))
					vk = mods = 0;
				// Packs the same layout the getter unpacks: modifiers shifted into the second
				// byte.
				SendMessage(HKM_SETHOTKEY, (IntPtr)(vk | (mods << 8)), IntPtr.Zero);
			}
		}

		protected virtual void OnChanged()
		{
			Changed?.Invoke();
		}

		[DllImport("user32.dll")]
		static extern uint MapVirtualKey(uint code, uint mapType);

		static string KeyName(int vk)
		{
			string name;
			if (names.TryGetValue(vk, out name))
				return name;
			// Virtual key codes for digits and letters equal their ASCII characters.
			if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z'))
				return ((char)vk).ToString();
			// Numeric keypad keys 0x60 to 0x69 become "Num0" to "Num9".
			if (vk >= 0x60 && vk <= 0x69)
				return "Num" + (vk - 0x60);
			// 0x70 is F1, so 0x74 gives "F5" and 0x87 gives "F24".
			if (vk >= 0x70 && vk <= 0x87)
				return "F" + (vk - 0x6F);
			// Punctuation keys are named by the character they type.
			var ch = (char)(MapVirtualKey((uint)vk, 2 /* MAPVK_VK_TO_CHAR */) & 0xFFFF);
			// Codes that map to no printable character fall back to "#" and the decimal code,
			// which TryParse accepts back.
			return ch > ' ' ? ch.ToString() : "#" + vk;
		}

		static string Format(int vk, int mods)
		{
			if (vk == 0)
				return null;
			var s = KeyName(vk);
			// Each modifier is prepended, so adding Alt, then Shift, then Ctrl yields the order
			// "Ctrl+Shift+Alt+key".
			if ((mods & HOTKEYF_ALT) != 0)
				s = Alt + "+" + s;
			if ((mods & HOTKEYF_SHIFT) != 0)
				s = Shift + "+" + s;
			if ((mods & HOTKEYF_CONTROL) != 0)
				s = Ctrl + "+" + s;
			return s;
		}

		static bool TryParse(string text, out int vk, out int mods)
		{
			vk = mods = 0;
			if (string.IsNullOrEmpty(text))
				return false;
			// The last part is the key ("Ctrl++" ends in a plus key).
			int split = text.Length > 1 ? text.LastIndexOf('+', text.Length - 2) : -1;
			var key = text.Substring(split + 1);
			// An unknown modifier word rejects the whole text.
			foreach (var m in split > 0 ? text.Substring(0, split).Split('+') : new string[0])
			{
				if (string.Equals(m, Ctrl, StringComparison.OrdinalIgnoreCase) || string.Equals(m, "Control", StringComparison.OrdinalIgnoreCase))
					mods |= HOTKEYF_CONTROL;
				else if (string.Equals(m, Shift, StringComparison.OrdinalIgnoreCase))
					mods |= HOTKEYF_SHIFT;
				else if (string.Equals(m, Alt, StringComparison.OrdinalIgnoreCase))
					mods |= HOTKEYF_ALT;
				else
					return false;
			}
			// Reverse lookup through KeyName, so any name it produces, including "#" forms, parses
			// back to its code; the first matching code wins.
			for (int code = 1; code < 0xFF; code++)
			{
				if (string.Equals(KeyName(code), key, StringComparison.OrdinalIgnoreCase))
				{
					vk = code;
					return true;
				}
			}
			return false;
		}

		public override Size SizeToFit(Size size)
		{
			return new Size(150, StandardHeight);
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			// The high word of wParam carries the notification code.
			if (message == WM_COMMAND_REFLECTED && ((int)wParam.ToInt64() >> 16) == EN_CHANGE)
			{
				OnChanged();
				return IntPtr.Zero;
			}
			return base.WndProc(message, wParam, lParam);
		}
	}
}

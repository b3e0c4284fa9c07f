/*
 * Shows a modal native message box and maps the user's choice back to a Result. Show turns the
 * button and icon choices into one flag word and names the active window as owner, or no owner
 * when none is active. It makes the call inside a Window.EnterModal scope and translates the
 * return code. The helper methods are fixed button and icon pairs passed to Show.
 */
using System;
using System.Runtime.InteropServices;

namespace GuiKit
{
	/// <summary>
	/// Modal message boxes (user32 MessageBox) owned by the active window and titled with the
	/// application name.
	/// </summary>
	public static class MessageBox
	{
		public enum Result
		{
			None,
			OK,
			Cancel,
			Yes,
			No,
		}

		public enum Button
		{
			OK,
			OKCancel,
			YesNo,
			YesNoCancel,
		}

		public enum Icon
		{
			None,
			Information,
			Warning,
			Error,
			Question,
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")]
		static extern int NativeMessageBox(IntPtr hWnd, string text, string caption, uint type);

		public static Result Show(string text, Button buttons, Icon icon)
		{
			// Button.OK keeps the zero set here, and the icon is ORed on top, so YesNo with
			// Question gives 0x4 | 0x20 = 0x24.
			uint type = 0;
			switch (buttons)
			{
				case Button.OKCancel: type = 0x1; break;
				case Button.YesNo: type = 0x4; break;
				case Button.YesNoCancel: type = 0x3; break;
			}
			switch (icon)
			{
				case Icon.Error: type |= 0x10; break;
				case Icon.Question: type |= 0x20; break;
				case Icon.Warning: type |= 0x30; break;
				case Icon.Information: type |= 0x40; break;
			}
			var owner = Window.Active;
			int r;
			using (Window.EnterModal(owner))
				r = NativeMessageBox(owner == null ? IntPtr.Zero : owner.Handle, text ?? string.Empty, Application.Name, type);
			// Any return code other than the four mapped below becomes None.
			switch (r)
			{
				case 1: return Result.OK;
				case 2: return Result.Cancel;
				case 6: return Result.Yes;
				case 7: return Result.No;
				default: return Result.None;
			}
		}

		public static void Error(string text)
		{
			Show(text, Button.OK, Icon.Error);
		}

		public static void Warning(string text)
		{
			Show(text, Button.OK, Icon.Warning);
		}

		public static void Information(string text)
		{
			Show(text, Button.OK, Icon.Information);
		}

		public static bool PromptYesNo(string text)
		{
			return Show(text, Button.YesNo, Icon.Question) == Result.Yes;
		}

		public static Result PromptYesNoCancel(string text)
		{
			return Show(text, Button.YesNoCancel, Icon.Question);
		}
	}
}

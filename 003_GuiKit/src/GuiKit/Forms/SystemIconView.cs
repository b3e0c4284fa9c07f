/*
 * Shows a predefined system icon in a static control in icon mode. The icon is chosen once in the
 * constructor, and Icon only reports it.
 */
using System;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// Shows one of the system's standard message icons.
	/// </summary>
	public class SystemIconView : Control
	{
		const uint SS_ICON = 0x0003, SS_CENTERIMAGE = 0x0200;
		const uint STM_SETICON = 0x0170;

		[DllImport("user32.dll", EntryPoint = "LoadIconW")]
		static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

		SystemIcon icon;

		public SystemIconView(SystemIcon icon)
		{
			this.icon = icon;
			CreateNative("STATIC", Win32.WS_CHILD | Win32.WS_VISIBLE | SS_ICON | SS_CENTERIMAGE, 0);
			// LoadIcon with a null instance loads a predefined system icon by its numeric resource
			// id.
			SendMessage(STM_SETICON, LoadIcon(IntPtr.Zero, (IntPtr)ResourceId(icon)), IntPtr.Zero);
		}

		public SystemIcon Icon
		{
			get { return icon; }
		}

		static int ResourceId(SystemIcon icon)
		{
			switch (icon)
			{
				case SystemIcon.Error: return 32513;		// IDI_ERROR
				case SystemIcon.Question: return 32514;		// IDI_QUESTION
				case SystemIcon.Information: return 32516;	// IDI_INFORMATION
				// Warning, and any value not listed above, gets the warning icon.
				default: return 32515;						// IDI_WARNING
			}
		}

		public override Size SizeToFit(Size size)
		{
			// Fixed 32 × 32 in forms units, whatever space is offered.
			return new Size(32, 32);
		}
	}
}

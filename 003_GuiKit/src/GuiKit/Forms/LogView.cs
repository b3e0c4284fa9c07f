using System;
using System.Collections.Generic;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A scrolling log: a native list box that each Write appends a formatted line to, keeping
	/// the newest MaxLines and following the end. Write may be called from any thread.
	/// </summary>
	public class LogView<T> : Control
	{
		const uint LBS_NOINTEGRALHEIGHT = 0x0100, LBS_NOSEL = 0x4000;
		const uint LB_ADDSTRING = 0x0180, LB_DELETESTRING = 0x0182, LB_GETCOUNT = 0x018B, LB_SETTOPINDEX = 0x0197;
		const uint WM_SETREDRAW = 0x000B;
		const int MaxLines = 5000;

		readonly List<T> pending = new List<T>();
		bool flushPosted;
		int written;

		/// <summary>
		/// Text of an entry, given its running number (from 0) and the entry.
		/// </summary>
		public Func<int, T, string> FormatItem;

		public LogView()
		{
			CreateNative("LISTBOX", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_VSCROLL | Win32.WS_TABSTOP | LBS_NOINTEGRALHEIGHT | LBS_NOSEL, Win32.WS_EX_CLIENTEDGE);
		}

		public void Write(T entry)
		{
			lock (pending)
			{
				pending.Add(entry);
				if (flushPosted)
					return;
				flushPosted = true;
			}
			UIThread.Post(Flush);
		}

		void Flush()
		{
			T[] entries;
			lock (pending)
			{
				entries = pending.ToArray();
				pending.Clear();
				flushPosted = false;
			}
			if (Handle == IntPtr.Zero || entries.Length == 0)
				return;
			SendMessage(WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
			foreach (var e in entries)
			{
				var text = FormatItem != null ? FormatItem(written, e) : (e == null ? string.Empty : e.ToString());
				written++;
				Win32.SendMessageW(Handle, LB_ADDSTRING, IntPtr.Zero, text ?? string.Empty);
			}
			int count = SendMessage(LB_GETCOUNT, IntPtr.Zero, IntPtr.Zero).ToInt32();
			while (count > MaxLines && count > 0)
			{
				SendMessage(LB_DELETESTRING, IntPtr.Zero, IntPtr.Zero);
				count--;
			}
			SendMessage(LB_SETTOPINDEX, (IntPtr)Math.Max(0, count - 1), IntPtr.Zero);
			SendMessage(WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
			Win32.InvalidateRect(Handle, IntPtr.Zero, true);
		}

		public override Size SizeToFit(Size size)
		{
			return new Size(300, 200);
		}
	}
}

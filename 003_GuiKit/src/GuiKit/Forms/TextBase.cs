namespace GuiKit.Forms
{
	using System;
	using GuiKit.WinInterop;

	/// <summary>
	/// Base of the forms views that edit text in a native EDIT control.
	/// </summary>
	public abstract class TextBase : Control
	{
		protected const uint EM_GETSEL = 0x00B0, EM_SETSEL = 0x00B1, EM_REPLACESEL = 0x00C2, EM_SETREADONLY = 0x00CF, EM_SETCUEBANNER = 0x1501;
		protected const uint EN_CHANGE = 0x0300;
		const uint WM_COMMAND_REFLECTED = 0x1C00 + 0x0111;

		string text = string.Empty;
		bool readOnly;
		bool settingText;

		/// <summary>
		/// Called after the user changes the text (not when Text is set from code).
		/// </summary>
		public Action Changed;

		public virtual void OnChanged()
		{
			if (Changed != null)
				Changed();
		}

		public string Text
		{
			get { return handle != null ? handle.Text : text; }
			set
			{
				text = value ?? string.Empty;
				if (handle == null || handle.Text == text)
					return;
				settingText = true;
				try
				{
					handle.Text = text;
				}
				finally
				{
					settingText = false;
				}
			}
		}

		public bool ReadOnly
		{
			get { return readOnly; }
			set
			{
				readOnly = value;
				SendMessage(EM_SETREADONLY, (IntPtr)(value ? 1 : 0), IntPtr.Zero);
			}
		}

		public bool IsReadOnly
		{
			get { return readOnly || !Enabled; }
		}

		public bool IsEditable
		{
			get { return !IsReadOnly; }
		}

		/// <summary>
		/// Replaces the selection (or inserts at the caret) with the text.
		/// </summary>
		public void ReplaceSelection(string value)
		{
			var p = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value ?? string.Empty);
			try
			{
				SendMessage(EM_REPLACESEL, (IntPtr)1, p);
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
			}
		}

		public void SelectAll()
		{
			SendMessage(EM_SETSEL, IntPtr.Zero, (IntPtr)(-1));
		}

		bool preventNextSetSel;

		/// <summary>
		/// The selected characters (an empty range at the caret when nothing is selected).
		/// </summary>
		public Range Selection
		{
			get
			{
				if (handle == null)
					return new Range(0, 0);
				int start, end;
				unsafe
				{
					SendMessage(EM_GETSEL, (IntPtr)(&start), (IntPtr)(&end));
				}
				return new Range(start, end);
			}
			set
			{
				SendMessage(EM_SETSEL, (IntPtr)value.Start, (IntPtr)value.End);
			}
		}

		/// <summary>
		/// Ignores the next selection change the control is asked to make (e.g. the select-all the
		/// dialog manager sends on focus), so a selection set from code survives it.
		/// </summary>
		public void PreventNextSetSel()
		{
			preventNextSetSel = true;
		}

		public override Size SizeToFit(Size size)
		{
			return new Size(120, StandardHeight);
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			if (message == EM_SETSEL && preventNextSetSel)
			{
				preventNextSetSel = false;
				return IntPtr.Zero;
			}
			if (message == WM_COMMAND_REFLECTED && ((int)wParam.ToInt64() >> 16) == EN_CHANGE && !settingText)
			{
				text = handle.Text;
				OnChanged();
				return IntPtr.Zero;
			}
			return base.WndProc(message, wParam, lParam);
		}
	}
}

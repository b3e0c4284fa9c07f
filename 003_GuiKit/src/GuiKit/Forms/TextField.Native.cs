namespace GuiKit.Forms
{
	using System;
	using System.Globalization;
	using System.Runtime.InteropServices;
	using GuiKit.WinInterop;

	/// <summary>
	/// A single-line text field (a native EDIT control), optionally with spinner arrows that step
	/// the value through SpinnerFunction or OnSpinnerClick.
	/// </summary>
	public partial class TextField
	{
		const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_TABSTOP = 0x00010000, WS_CLIPCHILDREN = 0x02000000;
		const uint ES_AUTOHSCROLL = 0x0080, ES_PASSWORD = 0x0020;
		const uint WS_EX_CLIENTEDGE = 0x00000200;
		const uint UDS_ARROWKEYS = 0x0020, UDM_SETRANGE32 = 0x0400 + 111;
		const uint WM_NOTIFY = 0x004E, EM_SETMARGINS = 0x00D3, EC_RIGHTMARGIN = 0x2;
		const int UDN_DELTAPOS = -722;
		const double SpinnerWidth = 16;

		readonly EntryProvider _entryProvider;
		bool hasSpinner;
		IntPtr spinner;
		string placeholder;

		public TextField()
		{
			_entryProvider = new EntryProvider(this);
			uint style = WS_CHILD | WS_VISIBLE | WS_TABSTOP | WS_CLIPCHILDREN | ES_AUTOHSCROLL;
			if (this is PasswordField)
				style |= ES_PASSWORD;
			CreateNative("EDIT", style, WS_EX_CLIENTEDGE);
		}

		/// <summary>
		/// Steps the text for a spinner click: gets the text and the step (+1 up, -1 down) and
		/// returns the new text.
		/// </summary>
		public Func<string, int, string> SpinnerFunction;

		/// <summary>
		/// A spinner function for whole numbers: unreadable text counts as defaultValue, each click
		/// moves by step, the result stays within min and max and is shown with the format.
		/// </summary>
		public static Func<string, int, string> CreateSpinnerFunction(int step, int defaultValue, int? min, int? max, string format = null)
		{
			return (text, delta) =>
			{
				int value;
				if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
					value = defaultValue;
				else
					value += delta * step;
				if (min.HasValue && value < min.Value)
					value = min.Value;
				if (max.HasValue && value > max.Value)
					value = max.Value;
				return format == null ? value.ToString(CultureInfo.CurrentCulture) : string.Format(CultureInfo.CurrentCulture, format, value);
			};
		}

		public bool HasSpinner
		{
			get { return hasSpinner; }
			set
			{
				if (hasSpinner == value)
					return;
				hasSpinner = value;
				UpdateSpinner();
				OnMeasureChanged();
			}
		}

		/// <summary>
		/// Grey hint text shown while the field is empty.
		/// </summary>
		public string Placeholder
		{
			get { return placeholder; }
			set
			{
				placeholder = value;
				var p = Marshal.StringToHGlobalUni(value ?? string.Empty);
				try
				{
					SendMessage(EM_SETCUEBANNER, (IntPtr)1, p);
				}
				finally
				{
					Marshal.FreeHGlobal(p);
				}
			}
		}

		/// <summary>
		/// A spinner arrow was clicked: +1 for up, -1 for down.
		/// </summary>
		public virtual void OnSpinnerClick(int delta)
		{
			if (SpinnerFunction == null)
				return;
			Text = SpinnerFunction(Text, delta);
			OnChanged();
		}

		void UpdateSpinner()
		{
			if (Handle == IntPtr.Zero)
				return;
			if (hasSpinner && spinner == IntPtr.Zero)
			{
				// The arrows live inside the edit control, so they move, hide and park with it.
				spinner = Win32.CreateWindowEx(0, "msctls_updown32", null, WS_CHILD | WS_VISIBLE | UDS_ARROWKEYS, 0, 0, 0, 0, Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
				Win32.SendMessage(spinner, UDM_SETRANGE32, (IntPtr)int.MinValue, (IntPtr)int.MaxValue);
			}
			else if (!hasSpinner && spinner != IntPtr.Zero)
			{
				Win32.DestroyWindow(spinner);
				spinner = IntPtr.Zero;
			}
			PlaceSpinner();
		}

		void PlaceSpinner()
		{
			int margin = 0;
			if (spinner != IntPtr.Zero)
			{
				Win32.RECT r;
				Win32.GetClientRect(Handle, out r);
				int w = (int)Math.Round(SpinnerWidth * PixelScale);
				Win32.SetWindowPos(spinner, IntPtr.Zero, r.Right - w, 0, w, r.Bottom - r.Top, 0x14 /* SWP_NOZORDER | SWP_NOACTIVATE */);
				margin = w;
			}
			SendMessage(EM_SETMARGINS, (IntPtr)EC_RIGHTMARGIN, (IntPtr)(margin << 16));
		}

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			PlaceSpinner();
		}

		public override Size SizeToFit(Size size)
		{
			return new Size(120 + (hasSpinner ? SpinnerWidth : 0), StandardHeight);
		}

		/// <summary>
		/// The view that takes the keyboard when Up or Down is pressed in the field (a list under a
		/// search box); the key is passed on to it.
		/// </summary>
		public View NavigationSibling { get; set; }

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			if (message == 0x0100 /* WM_KEYDOWN */ && NavigationSibling != null && !hasSpinner && ((int)wParam == 0x26 || (int)wParam == 0x28) /* VK_UP, VK_DOWN */)
			{
				if (NavigationSibling.TakeFocus() && NavigationSibling.Handle != IntPtr.Zero)
					Win32.SendMessage(NavigationSibling.Handle, message, wParam, lParam);
				return IntPtr.Zero;
			}
			if (message == WM_NOTIFY && spinner != IntPtr.Zero)
			{
				var hdr = Marshal.PtrToStructure<Win32.NMHDR>(lParam);
				if (hdr.hwndFrom == spinner && (int)hdr.code == UDN_DELTAPOS)
				{
					// NMUPDOWN: the header, then iPos and iDelta.
					int delta = Marshal.ReadInt32(lParam, Marshal.SizeOf(typeof(Win32.NMHDR)) + 4);
					if (delta != 0)
						OnSpinnerClick(delta > 0 ? 1 : -1);
					return (IntPtr)1;
				}
			}
			return base.WndProc(message, wParam, lParam);
		}

		/// <summary>
		/// Gives access to the native edit control of the field.
		/// </summary>
		sealed class EntryProvider
		{
			readonly TextField owner;

			public EntryProvider(TextField owner)
			{
				this.owner = owner;
			}

			public IntPtr EditHwnd
			{
				get { return owner.Handle; }
			}
		}
	}
}

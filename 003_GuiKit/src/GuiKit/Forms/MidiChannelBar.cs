/*
 * A self-painted strip of sixteen channel cells, plus an optional "same" cell in single-select
 * mode. Selection lives in mask (multi-select) or channel (single), and ChannelMask and Channel
 * convert between the two views. Mouse clicks and the Space key both go through Toggle, which
 * updates the state, moves the focus cursor, redraws and raises Changed. The arrow keys only move
 * the cursor. CellRect does the layout for both OnDraw and hit testing, so a click always lands on
 * the cell drawn there.
 */
using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A row of the 16 MIDI channels. With MultiSelect each click toggles a channel (Ctrl+click
	/// picks that channel alone) and ChannelMask has a bit per channel; otherwise one channel is
	/// picked, and HasSameButton adds a last cell for "same channel" (Channel -1, mask 0xFFFF).
	/// Channels are numbered from 0 and shown from 1.
	/// </summary>
	public class MidiChannelBar : PaintedControl
	{
		const int Count = 16;
		const uint AllChannels = 0xFFFF;
		const double CellWidth = 22, SameWidth = 30;
		const uint WM_GETDLGCODE = 0x0087, DLGC_WANTARROWS = 0x0001, DLGC_WANTCHARS = 0x0080;

		/// <summary>
		/// mask is used only while multiSelect is on, and channel only while it is off; its
		/// starting value 1 means channel 0 is selected.
		/// </summary>
		uint mask = 1;
		int channel;
		bool multiSelect = true;
		bool hasSameButton = true;
		/// <summary>
		/// The cell index that gets the focus underline. It can go past the last cell when the same
		/// cell disappears.
		/// </summary>
		int cursor;

		/// <summary>
		/// Called after the user changes the selection.
		/// </summary>
		public Action Changed;

		public MidiChannelBar() : base(Win32.WS_TABSTOP)
		{
		}

		public bool MultiSelect
		{
			get { return multiSelect; }
			set
			{
				if (multiSelect == value)
					return;
				// The mask is read in the old mode and written in the new one. Single channel 3
				// becomes mask 0x8; going the other way, mask 0x5 has two bits, so it becomes
				// "same" or channel 0.
				var m = ChannelMask;
				multiSelect = value;
				ChannelMask = m;
				OnMeasureChanged();
				Redraw();
			}
		}

		public bool HasSameButton
		{
			get { return hasSameButton; }
			set
			{
				hasSameButton = value;
				// With no same cell, -1 would have no cell to show, so the selection falls back to
				// channel 0.
				if (!value && channel < 0)
					channel = 0;
				OnMeasureChanged();
				Redraw();
			}
		}

		bool ShowsSame => !multiSelect && hasSameButton;

		public uint ChannelMask
		{
			get
			{
				if (multiSelect)
					return mask;
				return channel < 0 ? AllChannels : 1u << channel;
			}
			set
			{
				if (multiSelect)
					mask = value & AllChannels;
				else
				{
					// single stays -1 when no bit is set, holds the index of a lone bit, and
					// becomes -2 when two or more bits are set. For example, 0x0010 gives 4, and
					// 0xFFFF gives -2.
					int single = -1;
					for (int i = 0; i < Count; i++)
					{
						if ((value & (1u << i)) != 0)
						{
							if (single >= 0)
							{
								single = -2;
								break;
							}
							single = i;
						}
					}
					if (single >= 0)
						channel = single;
					else if (hasSameButton)
						channel = -1;
					else
						channel = LowestChannel(value);
				}
				Redraw();
			}
		}

		/// <summary>
		/// The picked channel (0-15), -1 for "same"; with MultiSelect, the lowest selected one
		/// (-1 for none), and setting it selects that channel alone.
		/// </summary>
		public int Channel
		{
			get
			{
				// Mask 0x0C gives 2.
				if (multiSelect)
					return mask == 0 ? -1 : LowestChannel(mask);
				return channel;
			}
			set
			{
				// Multi-select: a negative value clears the mask, and a value of 16 or more leaves
				// it unchanged. Single-select: a value of 16 or more is ignored.
				if (multiSelect)
					mask = value >= 0 && value < Count ? 1u << value : (value < 0 ? 0 : mask);
				else if (value >= 0 && value < Count)
					channel = value;
				else if (value < 0)
					channel = hasSameButton ? -1 : 0;
				Redraw();
			}
		}

		static int LowestChannel(uint m)
		{
			for (int i = 0; i < Count; i++)
				if ((m & (1u << i)) != 0)
					return i;
			// An empty mask also gives 0, which is why the Channel getter checks for an empty mask
			// first.
			return 0;
		}

		public virtual void OnChanged()
		{
			Changed?.Invoke();
		}

		bool IsOn(int cell)
		{
			// Cell index Count is the same cell.
			if (cell == Count)
				return !multiSelect && channel < 0;
			return multiSelect ? (mask & (1u << cell)) != 0 : channel == cell;
		}

		int CellCount => ShowsSame ? Count + 1 : Count;

		Rectangle CellRect(int cell, Size size)
		{
			// w is the width shared by the 16 channel cells. Each edge is rounded from its exact
			// boundary, so neighbouring cells share edges with no gaps. At width 382 with the same
			// cell, w is 352, cell 3 spans 66 to 88, and the same cell starts at 352.
			double w = size.Width - (ShowsSame ? SameWidth : 0);
			if (cell == Count)
				return new Rectangle(w, 0, size.Width - w, size.Height);
			return Rectangle.FromLTRB(Math.Round(w * cell / Count), 0, Math.Round(w * (cell + 1) / Count), size.Height);
		}

		void Toggle(int cell, bool alone)
		{
			if (cell == Count)
				channel = -1;
			else if (!multiSelect)
				channel = cell;
			else if (alone)
				mask = 1u << cell;
			else
				mask ^= 1u << cell;
			cursor = cell;
			Redraw();
			OnChanged();
		}

		public override Size SizeToFit(Size size)
		{
			// 16 × 22 = 352 wide, plus 30 when the same cell is shown.
			return new Size(Count * CellWidth + (ShowsSame ? SameWidth : 0), StandardHeight);
		}

		protected override void OnDraw(DrawingContext ctx, Size size)
		{
			bool enabled = IsEffectivelyEnabled;
			var line = SystemColor(COLOR_BTNSHADOW);
			// The shadow-colour fill shows through the deflated cells as a 1-unit outer border and
			// 1-unit lines between cells, made from 0.5 on each side.
			ctx.FillRectangle(new Rectangle(Vector.Zero, size), line);
			for (int i = 0; i < CellCount; i++)
			{
				var r = CellRect(i, size).Deflate(new EdgeInsets(i == 0 ? 1 : 0.5, 1, i == CellCount - 1 ? 1 : 0.5, 1));
				bool on = IsOn(i);
				ctx.FillRectangle(r, SystemColor(on ? (enabled ? COLOR_HIGHLIGHT : COLOR_GRAYTEXT) : COLOR_WINDOW));
				var text = i == Count ? "=" : (i + 1).ToString();
				ctx.DrawText(text, r, Font, SystemColor(on ? COLOR_HIGHLIGHTTEXT : (enabled ? COLOR_WINDOWTEXT : COLOR_GRAYTEXT)), LineBreakMode.Clip, Gravity.Center);
				if (HasFocus && i == cursor)
					ctx.FillRectangle(new Rectangle(r.Left + 2, r.Bottom - 3, r.Width - 4, 1.5), SystemColor(on ? COLOR_HIGHLIGHTTEXT : COLOR_HIGHLIGHT));
			}
		}

		protected override void OnSetFocus()
		{
			base.OnSetFocus();
			// Redrawing on every focus change shows or hides the cursor underline.
			Redraw();
		}

		protected override void OnKillFocus()
		{
			base.OnKillFocus();
			Redraw();
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			switch (message)
			{
				case WM_GETDLGCODE:
					// The control asks for arrow keys and characters, so Left, Right and Space
					// reach it instead of being used for dialog navigation.
					return (IntPtr)(DLGC_WANTARROWS | DLGC_WANTCHARS);

				case Win32.WM_LBUTTONDOWN:
				case Win32.WM_LBUTTONDBLCLK:
				{
					TakeFocus();
					var pt = PointFromLParam(lParam);
					Win32.RECT rc;
					Win32.GetClientRect(Handle, out rc);
					// The client size is converted to forms units so that hit testing uses the
					// same CellRect geometry as OnDraw.
					var size = new Size((rc.Right - rc.Left) / PixelScale, (rc.Bottom - rc.Top) / PixelScale);
					for (int i = 0; i < CellCount; i++)
					{
						if (CellRect(i, size).Contains(pt))
						{
							Toggle(i, Keyboard.IsKeyPressed(Keys.Control));
							break;
						}
					}
					return IntPtr.Zero;
				}

				case Win32.WM_KEYDOWN:
					switch (wParam.ToInt32())
					{
						case Keys.Left:
							cursor = Math.Max(0, cursor - 1);
							Redraw();
							return IntPtr.Zero;
						case Keys.Right:
							cursor = Math.Min(CellCount - 1, cursor + 1);
							Redraw();
							return IntPtr.Zero;
						case Keys.Space:
							// Min pulls back a cursor left past the end after the same cell was
							// removed.
							Toggle(Math.Min(cursor, CellCount - 1), Keyboard.IsKeyPressed(Keys.Control));
							return IntPtr.Zero;
					}
					break;
			}
			return base.WndProc(message, wParam, lParam);
		}
	}
}

using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native group box frame with a title, holding one content view inside it.
	/// </summary>
	public class GroupBox : ViewGroup
	{
		const uint BS_GROUPBOX = 0x0007;
		static readonly IntPtr HWND_BOTTOM = (IntPtr)1;
		const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

		string text;

		public GroupBox(string title)
		{
			text = title ?? string.Empty;
			CreateNative("BUTTON", Win32.WS_CHILD | Win32.WS_VISIBLE | BS_GROUPBOX, 0);
			handle.Text = text;
		}

		public string Text
		{
			get { return text; }
			set
			{
				text = value ?? string.Empty;
				handle.Text = text;
			}
		}

		/// <summary>
		/// The view shown inside the frame; null leaves it empty.
		/// </summary>
		public View Content
		{
			get { return SubViews.Count > 0 ? SubViews[0] : null; }
			set
			{
				if (Content == value)
					return;
				SubViews.Clear();
				if (value != null)
					SubViews.Add(value);
			}
		}

		/// <summary>
		/// Room for the frame around the content: the title line on top, a margin elsewhere.
		/// </summary>
		EdgeInsets FrameInsets
		{
			get
			{
				var h = Font.MeasureStringOS("X", new Size(double.MaxValue, double.MaxValue), SystemMetrics.FormsScale).Height;
				var p = Padding;
				return new EdgeInsets(8 + p.Left, h + 4 + p.Top, 8 + p.Right, 8 + p.Bottom);
			}
		}

		protected override Size OnMeasure(double parentWidth, double parentHeight)
		{
			var insets = FrameInsets;
			var content = Content;
			var title = Font.MeasureStringOS(text, new Size(double.MaxValue, double.MaxValue), SystemMetrics.FormsScale).Width + 20;
			if (content == null || content.Gone)
				return new Size(title, insets.TotalHeight);
			var s = content.Measure(Reduce(parentWidth, insets.TotalWidth), Reduce(parentHeight, insets.TotalHeight));
			return new Size(Math.Max(title, s.Width + insets.TotalWidth), s.Height + insets.TotalHeight);
		}

		static double Reduce(double size, double by)
		{
			return Utils.IsKnownSize(size) ? Math.Max(0, size - by) : size;
		}

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			// The frame stays behind the content's controls.
			if (Handle != IntPtr.Zero)
				Win32.SetWindowPos(Handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
			var content = Content;
			if (content == null || content.Gone)
				return;
			var inner = newPosition.Deflate(FrameInsets);
			var s = content.Measure(inner.Width, inner.Height);
			content.Layout(inner.ApplyGravity(s, content.GravityOverride != Gravity.None ? content.GravityOverride : Gravity.Fill));
		}
	}
}

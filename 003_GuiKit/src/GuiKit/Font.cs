/*
 * Describes fonts as family, size and weight, and turns them into the two forms the toolkit draws
 * with. Skia typefaces and paints are used for measuring and rendering text, with fonts loaded
 * from streams taking precedence over system fonts of the same family. GDI font handles are built
 * for native controls and cached by family, size, weight and scale. Static flags on Font set
 * antialiasing and LCD rendering for every paint made afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GuiKit.Forms;
using GuiKit.WinInterop;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// Holds no handles itself; conversion happens in FontExtensions, so instances are cheap
	/// value-like descriptions.
	/// </summary>
	public class Font
	{
		string familyName;
		int weight;
		double size;
		static bool enableLcdRender;
		static bool enableAntiAlias = true;

		public Font(string familyName, double size, bool bold = false)
		{
			this.familyName = familyName;
			this.size = size;
			this.weight = bold ? Win32.FW_BOLD : Win32.FW_NORMAL;
		}

		public Font(string familyName, double size, int weight)
		{
			this.familyName = familyName;
			this.size = size;
			this.weight = weight;
		}

		public override string ToString()
		{
			return String.Format(ResourceStrings.kz(65668306), familyName, size, weight);
		}

		public string FamilyName
		{
			get => familyName;
		}

		public bool Bold
		{
			// Weight threshold: 400 (normal) is not bold, 600 or 700 is.
			get => Weight >= 550;
		}

		public int Weight
		{
			get => weight;
		}

		public double Size
		{
			get => size;
		}

		public static bool EnableLcdRender
		{
			get => enableLcdRender;
			set => enableLcdRender = value;
		}

		public static bool EnableAntiAlias
		{
			get => enableAntiAlias;
			set => enableAntiAlias = value;
		}
	}
	public static class FontExtensions
	{
		static Dictionary<string, List<SKTypeface>> privateFonts = new Dictionary<string, List<SKTypeface>>();
		static Dictionary<string, IntPtr> cachedWinFonts = new Dictionary<string, IntPtr>();

		public static Size MeasureStringOS(this Font This, string text, Size bounds, double scale)
		{
			return impl_MeasureStringOS(This, text, bounds, scale);
		}
		public static Size MeasureString(this Font This, string text, double scale, Size bounds, LineBreakMode lineBreakMode = LineBreakMode.Word | LineBreakMode.Ellipsis)
		{
			var paint = new SkiaSharp.SKPaint();
			ToSKPaint(This, scale, paint);
			// Layout works in device pixels, so bounds are scaled up here and the result scaled
			// back down.
			var al = new TextLayoutLines(paint, text, bounds * scale, lineBreakMode);
			float mw = 0;
			foreach (var w in al.LineWidths) {
				if (w > mw) {
					mw = w;
				}
			}
			return new Size(Math.Ceiling(mw), Math.Ceiling(al.LineHeight * al.Lines.Count)) / scale;
		}
		public static Size MeasureString(this Font This, string text, double scale)
		{
			// A million-unit box means the width practically never forces a wrap.
			return MeasureString(This, text, scale, new Size(1000000, 1000000));
		}

		public static bool LoadPrivateFont(System.IO.Stream font)
		{
			var typeFace = SKTypeface.FromStream(font);
			if (typeFace is null) {
				return false;
			}
			List<SKTypeface> typeFaces;
			// Typefaces are grouped by family, so loading several weights of one family builds a
			// list that ToSK chooses from.
			if (!privateFonts.TryGetValue(typeFace.FamilyName, out typeFaces)) {
				typeFaces = new List<SKTypeface>();
				privateFonts[typeFace.FamilyName] = typeFaces;
			}
			typeFaces.Add(typeFace);
			return true;
		}

		public static SKTypeface ToSK(this Font This)
		{
			List<SKTypeface> typeFaces;
			if (privateFonts.TryGetValue(This.FamilyName, out typeFaces)) {
				// Picks the weight nearest the request: with 300 and 700 loaded, a request for 400
				// gets 300 (difference 100 against 300).
				var best = LinqyBits.MinBy(typeFaces, tf => Math.Abs(tf.FontWeight - This.Weight));
				return best;
			}
			var name = This.FamilyName;
			if (This.FamilyName == ResourceStrings.kz(65668260) && !This.Bold) {
				name = ResourceStrings.kz(65668237);
			}
			// System fonts only distinguish bold from normal, so intermediate weights are rounded
			// to one of the two.
			return SKTypeface.FromFamilyName(name, This.Bold ? SKFontStyle.Bold : SKFontStyle.Normal);
		}
		public static void ToSKPaint(this Font This, double scale, SKPaint paint)
		{
			paint.Style = SKPaintStyle.Fill;
			paint.Typeface = ToSK(This);
			paint.TextSize = (float)(This.Size * scale);
			paint.SubpixelText = true;
			paint.IsAntialias = Font.EnableAntiAlias;
			paint.LcdRenderText = Font.EnableLcdRender;
		}

		public static Size impl_MeasureStringOS(this Font This, string text, Size bounds, double scale)
		{
			if (string.IsNullOrEmpty(text))
				return Size.Empty;
			var fonthan = HandleAtScale(This, scale, true);
			var dc = Win32.CreateIC(ResourceStrings.kz(65668241), null, null, IntPtr.Zero);
			// The previous object is put back before the context is deleted, so the cached font
			// handle is never destroyed with it.
			var old_value = Win32.SelectObject(dc, fonthan);
			var rect = new Win32.RECT(0, 0, (int)Math.Floor(bounds.Width * scale), 1000000);
			Win32.DrawText(dc, text, text.Length, ref rect, Win32.DT_CALCRECT);
			Win32.SelectObject(dc, old_value);
			Win32.DeleteDC(dc);
			// GDI returns device pixels; dividing by scale returns layout units, and 5 units of
			// padding are added to the width.
			var r = new Size(rect.Width / scale + 5, rect.Height / scale);
			return r;
		}

		public static IntPtr HandleAtScale(this Font This, double scale, bool clearType)
		{
			clearType = true;
			var cacheKey = String.Format(ResourceStrings.kz(65668975), This.FamilyName, This.Size, This.Weight, scale, clearType);
			IntPtr ptr;
			// Handles are shared through the cache, so callers must not delete them.
			if (cachedWinFonts.TryGetValue(cacheKey, out ptr)) { return ptr; }

			var logfont = new LOGFONT();

			logfont.lfCharSet = 1 /* Default Charset */;
			// A negative height asks GDI for the character height rather than the cell height;
			// size 9 at scale 1.5 gives -13.
			logfont.lfHeight = -(int)(This.Size * scale);
			logfont.lfWeight = This.Weight;
			logfont.lfQuality = (byte)(clearType ? 5 /* ClearTypeQuality */ : 4 /* ANTIALIASED_QUALITY */);
			logfont.lfFaceName = This.FamilyName;

			ptr = CreateFontIndirect(ref logfont);
			cachedWinFonts.Add(cacheKey, ptr);
			return ptr;

		}
		// ---------------------------------------

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct LOGFONT
		{
			public int lfHeight;
			public int lfWidth;
			public int lfEscapement;
			public int lfOrientation;
			public int lfWeight;
			public byte lfItalic;
			public byte lfUnderline;
			public byte lfStrikeOut;
			public byte lfCharSet;
			public byte lfOutPrecision;
			public byte lfClipPrecision;
			public byte lfQuality;
			public byte lfPitchAndFamily;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string lfFaceName;
		}
		[DllImport("gdi32.dll", EntryPoint = "CreateFontIndirectW")]
		private static extern IntPtr CreateFontIndirect([In] ref LOGFONT lplf);

	}
}

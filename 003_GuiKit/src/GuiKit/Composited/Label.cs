/*
 * A text view that always rasterizes and draws its caption inside its padding with the chosen
 * color, gravity and line mode. It measures either its text or a separate MeasurementText, so a
 * label can be sized for text other than what it shows. Changes to padding, line mode or the
 * measured text trigger remeasurement, while changes to color and gravity only redraw.
 */
namespace GuiKit.Composited
{
	public class Label : View
	{
		public Label() {
			RenderMode = RenderMode.MustRasterize;
		}

		public Label(string text) {
			RenderMode = RenderMode.MustRasterize;
			this.text = text;
		}

		private string text;
		private string measurementText;
		private EdgeInsets padding;
		private IColor textColor = Color.Black;
		private Gravity gravity;
		private LineBreakMode lineMode = LineBreakMode.Ellipsis | LineBreakMode.Word;

		/// <summary>
		/// The caption text to display. Defaults to an empty string.
		/// </summary>
		public string Text {
			get { return text; }
			set {
				// Setting an equal value does nothing. A remeasure is needed only when
				// MeasurementText is unset, since only then does size depend on Text.
				if(text == value)
					return;

				text = value;
				if(measurementText == null) {
					OnMeasureChanged();
				}
				Invalidate();
				OnTextChanged();
			}
		}

		/// <summary>
		/// The text to base measurement on. If set, this will be used instead of <see cref="Text"/>
		/// </summary>
		public string MeasurementText {
			get { return measurementText; }
			set {
				if(measurementText == value)
					return;
				measurementText = value;
				OnMeasureChanged();
			}
		}

		public override string OnProvideAutomationText() {
			// Automation reads Text unless AccessibilityText has been set.
			if(AccessibilityText == null) {
				return Text;
			}
			else {
				return AccessibilityText;
			}
		}

		protected virtual void OnTextChanged() {
		}

		public EdgeInsets Padding {
			get { return padding; }
			set {
				padding = value;
				OnMeasureChanged();
				Invalidate();
			}
		}

		public Gravity Gravity {
			get { return gravity; }
			set {
				gravity = value;
				Invalidate();
			}
		}

		public IColor TextColor {
			get { return textColor; }
			set {
				if(textColor != value) {
					textColor = value;
					Invalidate();
				}
			}
		}

		public bool Multiline {
			// The Word flag alone decides multiline mode.
			get { return (lineMode & LineBreakMode.Word) != 0; }
			set {
				// Ellipsis is kept in either case; only the Word flag is toggled.
				LineMode = ((value ? LineBreakMode.Word : 0) | LineBreakMode.Ellipsis);
			}
		}

		LineBreakMode LineMode {
			get { return lineMode; }
			set {
				lineMode = value;
				OnMeasureChanged();
				Invalidate();
			}
		}

		protected virtual Color ResolveTextColor() {
			return textColor.Resolve(ControlState);
		}

		protected virtual void OnDrawCaption(DrawingContext ctx) {
			// DrawPadding, when set, replaces Padding for drawing only; measurement still uses
			// Padding.
			ctx.DrawText(Text, Bounds.ApplyInsets(DrawPadding ?? padding), Font, ResolveTextColor(), lineMode, gravity);
		}

		protected override void OnDraw(DrawingContext ctx) {
			base.OnDraw(ctx);
			OnDrawCaption(ctx);
		}
		/// <summary>
		/// Measure the size of the text plus its inset
		/// </summary>
		protected override Size OnMeasure(double parentWidth, double parentHeight) {
			// A zero parent width gives an empty size without measuring any text.
			if(parentWidth == 0) {
				return new Size(0, 0);
			}

			var text = measurementText ?? this.text;

			// An empty label still measures as one line of sample text, so its height does not
			// collapse.
			if(string.IsNullOrEmpty(text)) {
				text = "@Mjgy";
			}

			if(Multiline) {
				double width = parentWidth;

				// A MaxWidth of 0 means no cap.
				if(MaxWidth != 0 && MaxWidth < width) {
					width = MaxWidth;
				}

				// Multiline measures the same text, up to the width cap and
				// an effectively unbounded height.
				var sz = FontExtensions.MeasureString(Font, text, ResolvedScale * WindowScale, new Size(width, 1e6), lineMode);

				// Padding and one extra unit of width are added to the measured text.
				return sz + padding.TotalSize + new Size(1, 0);
			} else {
				// Single-line text is measured without a width limit, using ContentScale instead
				// of the scale the multiline branch uses.
				return Font.MeasureString(text, ContentScale) + padding.TotalSize + new Size(1, 0);
			}
		}

		public EdgeInsets? DrawPadding { get; set; }
	}
}

/*
 * A tooltip popup made of a white vertical layout holding a bold title label and a description
 * label. Present fills both labels, lets the popup measure itself and shows it below the given
 * view; it shows no pointer and lets clicks pass through.
 */
namespace GuiKit.Composited
{
	public class TooltipPopup : Popup, ITooltipPopup
	{
		public TooltipPopup()
		{
			var corpse = new LinearLayout(Orientation.Vertical)
			{
				Width = -2, // Auto
				Height = -2, // Auto
				Spacing = 5, // dp
				Padding = new EdgeInsets(5, 5, 5, 5), // dp
				Background = Color.White,

				InitSubViews = new View[]
				{
					_titleLabel = new Label() { Font = View.DefaultBoldFont, Width = -2, /* Auto */ MaxWidth = 200 },
					_labelDescription = new Label() { MaxWidth = 200, Width = -2} // Auto
				}
			};

			ContentView = corpse;
			ShowPointer = false;
			ClickThrough = true;
		}

		Label _titleLabel;
		Label _labelDescription;

		public Label TitleLabel
		{
			get
			{
				return _titleLabel;
			}
		}

		public Label DescriptionLabel
		{
			get
			{
				return _labelDescription;
			}
		}

		protected override void InitializeSize()
		{
			base.InitializeSize();
		}

		public void Present(View fromView, TooltipInfo info)
		{
			_titleLabel.Text = info.Title;
			_labelDescription.Text = info.Description;
			ContentSize = Size.Empty; // Measure to fit

			// The size was reset just above, so the popup is sized to the new text before it is
			// anchored and shown.
			Anchor(fromView, Gravity.Bottom);
			Show();
		}

		void ITooltipPopup.Hide()
		{
			Hide();
		}
	}
}

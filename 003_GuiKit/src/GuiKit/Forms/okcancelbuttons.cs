namespace GuiKit.Forms
{
	/// <summary>
	/// Combination of ok and cancel buttons.
	/// </summary>
	/// <seealso cref="GuiKit.LinearLayout" />

	public class OKCancelButtons:LinearLayout
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OKCancelButtons"/> class.
		/// </summary>
		/// <param name="orientation">The orientation.</param>

		public OKCancelButtons(Orientation orientation=Orientation.Horizontal):base(orientation)
		{
			// Horizontal rows take width -1.0 and sit right-centered; vertical stacks use -2.0 for
			// both sizes and align top-left.
			if(orientation==Orientation.Horizontal)
			{
				Width=-1.0;
				Height=-2.0;

				Gravity=Gravity.RightCenter;
			}
			else
			{
				Width=-2.0;
				Height=-2.0;

				Gravity=Gravity.TopLeft;
			}

			// On macOS the cancel button comes first and OK last, with wider spacing; elsewhere OK
			// comes first.
			if(System.Environment.OSVersion.Platform==System.PlatformID.MacOSX)
			{
				Spacing=12;

				// IsCancel and IsDefault follow the button, not its position.
				InitSubViews=new View[]{new Button(Translation.T(Translation.Keys.DlgCancelButton)){ IsCancel=true}, new Button(Translation.T(Translation.Keys.DlgOkButton)){IsDefault=true} };
			}
			else
			{
				Spacing=5;

				InitSubViews=new View[]{new Button(Translation.T(Translation.Keys.DlgOkButton)){IsDefault=true}, new Button(Translation.T(Translation.Keys.DlgCancelButton)){IsCancel=true}};
			}
		}
	}
}

/*
 * Draws a group heading row in the playlist, showing the group's title over its chosen colour, or
 * over the button-face colour when the colour is Auto. The group reference is dropped when the row
 * is retired, so a recycled row keeps nothing from its last group.
 */
using Cantabile;
using GuiKit;
using GuiKit.Composited;

public sealed partial class PlaylistView
{
	sealed class GroupRowView : ListViewRow
	{
		TitledSetting group;
		Label lblInfo;

		public GroupRowView()
		{
			this.SubViews.Add(new LinearLayout(Orientation.Horizontal)
			{
				Gravity = Gravity.Left | Gravity.CenterY,
				InitSubViews = new View[]
				{
					lblInfo=new Label
					{
						MarginLeft=5,
						Text="{0}",
						Font=GuiTheme.BoldFont,
						Width=-1,
						TextColor= new SelectColor(GuiTheme.ErrorColor, null, GuiTheme.BackdropColor, null, null),
						Multiline=false,
					},
				},
			});

			this.Background = BgDrawable(GuiTheme.ButtonFaceColor);
		}

		protected override void OnViewRetired()
		{
			group = null;
			base.OnViewRetired();
		}

		public void RefreshGroup()
		{
			if (group == null)
				return;

			lblInfo.Text = group.Title;
			// Auto means no colour was chosen. Any other value indexes into
			// GuiTheme.ControlStateColors.
			this.Background = BgDrawable(group.GetColor() == BasicColor.Auto ? GuiTheme.ButtonFaceColor : GuiTheme.ControlStateColors[(int)group.GetColor()]);
		}

		public void SetGroup(TitledSetting group)
		{
			this.group = group;
			RefreshGroup();
		}
	}
}

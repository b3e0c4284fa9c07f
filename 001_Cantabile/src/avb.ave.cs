/*
 * Draws one song row, or the trailing "(empty)" row, with a check button and a text label. The
 * check button's checked state marks the current song. SetActive sets it, and UpdateText and
 * UpdateBackground then derive the font, label text and background from it and from the bound
 * song. A click on the check button or a double click on the row hands the song back to the
 * enclosing PlaylistView to be made current.
 */
using System;
using Cantabile;
using GuiKit;
using GuiKit.Composited;

public sealed partial class PlaylistView
{
	sealed class TrackRowView : ListViewRow, IRetirableView
	{
		SongEntry song;
		Button btnCheck;
		Label lblInfo;

		public TrackRowView()
		{
			Background = GuiTheme.ButtonFaceColor;
			SubViews.Add(new LinearLayout(Orientation.Horizontal)
			{
				Gravity = Gravity.Left | Gravity.CenterY,
				InitSubViews = new View[]
				{
					btnCheck = new Button(string.Empty)
					{
						Width=24,
						Height=-1,
						Image=checkImages,
						TakesFocus=false,
						Click=PlayTrack,
					},

					// Text display
					lblInfo=new Label()
					{
						Text="{0}",
						Font=GuiTheme.BoldFont,
						Width=-1,
						Multiline=false,
					},
				},
			});
		}

		/// <summary>
		/// Shared by every row, and picks the check image from the button's checked, focused and
		/// selected states.
		/// </summary>
		static SelectDrawable checkImages = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
		{
			new StyleSelector<IDrawable>.Option(ControlState.CHECKED | ControlState.FOCUSED | ControlState.SELECTED, new ImageDrawable(StringTable2.cca(-1952181391), Gravity.CenterX | Gravity.CenterY)),
			new StyleSelector<IDrawable>.Option(ControlState.CHECKED | ControlState.FOCUSED | ControlState.SELECTED_WITH_CHILD, new ImageDrawable(StringTable2.cca(-1952181391), Gravity.CenterX | Gravity.CenterY)),
			new StyleSelector<IDrawable>.Option(ControlState.FOCUSED | ControlState.SELECTED, new ImageDrawable(StringTable2.cca(-1952181499), Gravity.CenterX | Gravity.CenterY)),
			new StyleSelector<IDrawable>.Option(ControlState.FOCUSED | ControlState.SELECTED_WITH_CHILD, new ImageDrawable(StringTable2.cca(-1952181499), Gravity.CenterX | Gravity.CenterY)),
			new StyleSelector<IDrawable>.Option(ControlState.CHECKED, new ImageDrawable(StringTable2.cca(-1952181288), Gravity.CenterX | Gravity.CenterY)),
			new StyleSelector<IDrawable>.Option(new ImageDrawable(StringTable2.cca(-1952181259), Gravity.CenterX | Gravity.CenterY)),
		});

		/// <summary>
		/// The label is drawn in the backdrop colour while the row is focused and selected, and
		/// otherwise in the success colour for song rows or the error colour for the empty row.
		/// </summary>
		static SelectColor colFlagged = new SelectColor(new StyleSelector<Color>.Option[]
		{
			new StyleSelector<Color>.Option(ControlState.FOCUSED | ControlState.SELECTED, GuiTheme.BackdropColor),
			new StyleSelector<Color>.Option(ControlState.FOCUSED | ControlState.SELECTED_WITH_CHILD, GuiTheme.BackdropColor),
			new StyleSelector<Color>.Option(GuiTheme.SuccessColor),
		});

		static SelectColor colNonFlagged = new SelectColor(new StyleSelector<Color>.Option[]
		{
			new StyleSelector<Color>.Option(ControlState.FOCUSED | ControlState.SELECTED, GuiTheme.BackdropColor),
			new StyleSelector<Color>.Option(ControlState.FOCUSED | ControlState.SELECTED_WITH_CHILD, GuiTheme.BackdropColor),
			new StyleSelector<Color>.Option(GuiTheme.ErrorColor),
		});

		/// <summary>
		/// A double click anywhere on the row plays the track and is consumed. Other pointer events
		/// go to the base class.
		/// </summary>
		protected override bool OnPreviewPointerEvent(View source, PointerEvent action, int num, Vector position)
		{
			if (action == PointerEvent.DoubleClick)
			{
				PlayTrack();
				return true;
			}

			return base.OnPreviewPointerEvent(source, action, num, position);
		}

		/// <summary>
		/// On the empty row the song is null, so this starts adding songs instead.
		/// </summary>
		public void PlayTrack()
		{
			var parent = SuperviewOfType<PlaylistView>();
			parent.SetPlaylistItemSelection(song);
		}
		protected override void OnViewRetired()
		{
			song = null;
			base.OnViewRetired();
		}

		/// <summary>
		/// Clears the song first so that the UpdateText call made by SetActive leaves the "(empty)"
		/// label as it is.
		/// </summary>
		public void ShowEmpty()
		{
			song = null;
			SetActive(false);

			lblInfo.Text = Localizer.Localize("(empty)");
			lblInfo.TextColor = colNonFlagged;
			Background = BgDrawable(GuiTheme.ButtonFaceColor);
		}

		/// <summary>
		/// Produces "[program] name symbol" followed by a library mapping description. The brackets
		/// appear only when the formatted program number is not blank, and the description is added
		/// only for the checked (current) row while the host's current song has states.
		/// </summary>
		public void UpdateText()
		{
			if (song == null)
				return;

			string strOptChannel = ProgramNumberConverter.FormatProgramNumber(song.GetBankedProgramNumber());
			if (!String.IsNullOrWhiteSpace(strOptChannel))
				strOptChannel = string.Format("[{0}]", strOptChannel);

			string strLibrary = string.Empty;
			if (btnCheck.StateChecked && HostController.GetInstance().GetCurrentSong() != null && HostController.GetInstance().GetCurrentSong().GetStates().Count != 0)
			{
				strLibrary = HostController.GetInstance().GetAudioEngine().GetLibraryScripts().GetCommandDescription("library.executeMapping", null);
			}

			lblInfo.Text = string.Format("{0} {1} {2}{3}",
					strOptChannel,
					song.GetSongName(),
					song.IsReady() ? GuiTheme.SymbolFontFamily : string.Empty,
					strLibrary
					);
		}

		/// <summary>
		/// A song's own colour takes precedence. Otherwise the flagged, meaning current, row is
		/// drawn in the highlight colour.
		/// </summary>
		public void UpdateBackground(bool flagged)
		{
			if (song != null && song.GetColor() != BasicColor.Auto)
			{
				Background = BgDrawable(GuiTheme.ControlStateColors[(int)song.GetColor()]);
			}
			else
			{
				Background = BgDrawable(flagged ? GuiTheme.HighlightColor : GuiTheme.ButtonFaceColor);
			}
		}

		/// <summary>
		/// Resets the text colour left behind by ShowEmpty on a recycled row, then stores the song
		/// before SetActive, which reads it.
		/// </summary>
		public void BindTrack(SongEntry song, bool blnAmCurrent)
		{
			lblInfo.TextColor = colFlagged;
			this.song = song;
			this.SetActive(blnAmCurrent);
		}

		public bool IsChecked()
		{
			return btnCheck.StateChecked;
		}

		/// <summary>
		/// StateChecked is set before UpdateText, because UpdateText reads it to decide whether to
		/// append the library description.
		/// </summary>
		public void SetActive(bool blnIsCurrent)
		{
			lblInfo.Font = blnIsCurrent ? GuiTheme.BoldFont : GuiTheme.DefaultFont;
			btnCheck.StateChecked = blnIsCurrent;
			UpdateText();
			UpdateBackground(blnIsCurrent);
		}
	}
}

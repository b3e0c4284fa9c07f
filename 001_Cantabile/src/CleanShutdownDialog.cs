/// <summary>
/// Shows a startup prompt with five checkboxes when a marker file is still present in the host's
/// data folder, and keeps the checked choices in static fields. CheckPreviousShutdown looks for the
/// marker and shows the dialog if it exists. It then writes a fresh marker, and ClearShutdownMarker
/// deletes it. A marker found at start therefore means the previous run never reached
/// ClearShutdownMarker. The DisableCleanShutdownCheck debug flag skips both methods entirely.
/// </summary>
internal sealed class CleanShutdownDialog : GuiKit.Dialog
	{
		/// <summary>
		/// Only OnOK assigns these, so they stay false when no dialog was shown.
		/// </summary>
		public static bool FirstOption;
		public static bool SecondOption;
		public static bool FourthOption;
		public static bool ThirdOption;
		public static bool FifthOption;
		private GuiKit.Forms.CheckBox firstOptionCheckBox;
		private GuiKit.Forms.CheckBox secondOptionCheckBox;
		private GuiKit.Forms.CheckBox fourthOptionCheckBox;
		private GuiKit.Forms.CheckBox thirdOptionCheckBox;
		private GuiKit.Forms.CheckBox fifthOptionCheckBox;
		public CleanShutdownDialog()
		{
			base.Title = Localizer.Localize(StringTable2.Get(-1952100053));
			GuiKit.Forms.LinearLayout root = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal);
			root.Padding = new GuiKit.EdgeInsets(10.0);
			root.Spacing = 10.0;
			GuiKit.Forms.SystemIconView icon = new GuiKit.Forms.SystemIconView(default(GuiKit.Forms.SystemIcon));
			icon.MarginTop = 5.0;
			GuiKit.Forms.LinearLayout content = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical);
			content.Spacing = 8.0;
			GuiKit.Forms.Label heading = new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952099896)));
			GuiKit.Forms.Label detail = new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952099958)));
			// The negative top margin pulls the detail text up against the heading, tighter than
			// the column's 8-point spacing.
			detail.MarginTop = -5.0;
			GuiKit.Forms.LinearLayout options = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical);
			options.MarginLeft = 10.0;
			firstOptionCheckBox = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.Get(-1952098761)));
			secondOptionCheckBox = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.Get(-1952098605)));
			thirdOptionCheckBox = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.Get(-1952098579)));
			fourthOptionCheckBox = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.Get(-1952098676)));
			fifthOptionCheckBox = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.Get(-1952098490)));
			options.InitSubViews = new GuiKit.Forms.View[5]
			{
				firstOptionCheckBox,
				secondOptionCheckBox,
				thirdOptionCheckBox,
				fourthOptionCheckBox,
				fifthOptionCheckBox
			};
			content.InitSubViews = new GuiKit.Forms.View[4]
			{
				heading,
				detail,
				options,
				new GuiKit.Forms.OKCancelButtons(GuiKit.Orientation.Horizontal)
			};
			root.InitSubViews = new GuiKit.Forms.View[2]
			{
				icon,
				content
			};
			base.Content = root;
		}

		public static bool CheckPreviousShutdown()
		{
			// With the debug flag set, no marker is read or written and startup always proceeds.
			if ((HostController.GetInstance().GetDebugFlags() & Cantabile.Core.DebugFlags.DisableCleanShutdownCheck) != 0)
			{
				return true;
			}
			if (System.IO.File.Exists(GetMarkerPath()))
			{
				CleanShutdownDialog dialog = new CleanShutdownDialog();
				// If the dialog is cancelled, this returns false before writing, so the existing
				// marker stays on disk.
				if (!dialog.DoModal())
				{
					return false;
				}
			}
			try
			{
				// The marker holds the current process id; any write failure is swallowed, so
				// startup continues without a marker.
				System.IO.File.WriteAllText(GetMarkerPath(), string.Format(Localizer.Localize(StringTable2.Get(-1952098535)), System.Diagnostics.Process.GetCurrentProcess().Id));
			}
			catch
			{
			}
			return true;
		}

		public static void ClearShutdownMarker()
		{
			// The same flag check as CheckPreviousShutdown keeps the write and the delete paired.
			if ((HostController.GetInstance().GetDebugFlags() & Cantabile.Core.DebugFlags.DisableCleanShutdownCheck) != 0)
			{
				return;
			}
			try
			{
				// File.Delete does not throw when the file is absent; other errors are ignored.
				System.IO.File.Delete(GetMarkerPath());
			}
			catch
			{
			}
		}

		private static string GetMarkerPath()
		{
			return System.IO.Path.Combine(HostController.GetInstance().GetDataFolder(), StringTable2.Get(-1952098310));
		}

		protected override void OnWillAppear()
		{
			// Focuses the first Button in the content tree, taken from the OK/Cancel row;
			// Enumerable.First throws if no button exists.
			System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<GuiKit.Forms.Button>((base.Content as GuiKit.Forms.View).AllSubViews(false, false))).TakeFocus();
		}

		public override void OnOK()
		{
			// The checkbox states are copied before base.OnOK closes the dialog, so callers read
			// them from the static fields afterwards.
			FirstOption = firstOptionCheckBox.Checked;
			SecondOption = secondOptionCheckBox.Checked;
			ThirdOption = thirdOptionCheckBox.Checked;
			FourthOption = fourthOptionCheckBox.Checked;
			FifthOption = fifthOptionCheckBox.Checked;
			base.OnOK();
		}
	}

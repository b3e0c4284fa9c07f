/*
 * Options page titled General that shows version details, update settings, licence information and
 * several action buttons. CreateLayout builds the views and stores the label and checkboxes the
 * other methods read, so RefreshProViewInfo and ApplyChanges rely on it having run. Licence text
 * comes from AppInfo's current host and is rebuilt when ActivateLicense sees that host change.
 */
using System;
using GuiKit;
using GuiKit.Forms;

internal sealed class UpdatesPage : GuiKit.OptionsPage
{
	public UpdatesPage()
		: base(Localizer.Localize("General"))
	{
	}

	void RefreshProViewInfo()
	{
		// With no current host, the method returns early and the label keeps its previous text.
		var viewInfo = AppInfo.GetCurrentHost();
		if (viewInfo == null)
			return;

		// Get license string
		int dot = viewInfo.LicenseType.IndexOf('.');
		// Uses the text after the first '.', so "x.pro" gives "pro". With no dot, IndexOf returns
		// -1 and the whole string is used.
		string licenseType = viewInfo.LicenseType.Substring(dot + 1);
		var reason = "Not running in Pro View";
		// Known suffixes pick a reason; any other keeps the default.
		switch (licenseType)
		{
			case "nfo":
			case "ytk":
				reason = "Loaded with \"Viewer Information File\" switch";
				break;

			case "etr":
			case "dym":
				reason = "Loaded with USB Authorization Key";
				break;

			case "stu":
			case "ert":
				reason = "Windows \"RunBefore\" feature";
				break;

			case "pro":
				reason = "Cantabile Pro Upgrade";
				break;
		}

		// Subscription expiry
		string expiry = string.Empty;
		// Expiry text is added only when there is a subscription expiry and no trial expiry; the
		// millisecond value is converted through UnixTime before formatting.
		if (!viewInfo.TrialExpiry.HasValue && viewInfo.SubscriptionExpiry.HasValue)
		{
			expiry = string.Format(Localizer.Localize(" ({0} Player Mode)"), UnixTime.FromUnixMilliseconds(viewInfo.SubscriptionExpiry.Value));
		}

		// Work our status
		proViewInfo.Text = string.Format("Licensed to: {0}\nActivated via: {1}{2}"
				, viewInfo.LicenseHolder
				, reason
				, expiry
				);
	}

	public override void OnDidLoad()
	{
		RefreshProViewInfo();
	}

	public override void ApplyChanges()
	{
		// Settings are written only in editions with SelfUpdate, the same condition under which
		// the checkboxes are shown.
		if (AppInfo.HasEdition(FeatureFlag.SelfUpdate))
		{
			UpdateService.Instance.AutomaticallyCheckForUpdates = enableAutoUpdate.Checked;
			UpdateService.Instance.SetExperimentalEnabled(enableBeta.Checked);
		}
	}

	void ActivateLicense()
	{
		// Compares the current host before and after the modal dialog; only a different object
		// triggers a view rebuild and refreshed licence text.
		var z = AppInfo.GetCurrentHost();
		var activate = new FormHostDialog(null);
		activate.DoModal();
		if (z != AppInfo.GetCurrentHost())
		{
			AppHost.Shell.RebuildView(true);
			RefreshProViewInfo();
		}
	}

	Label proViewInfo;
	CheckBox enableAutoUpdate, enableBeta;

	/// <summary>
	/// Assigns proViewInfo, enableAutoUpdate and enableBeta inside the initializers, and reads the
	/// checkbox starting values from UpdateService when the layout is built.
	/// </summary>
	public override View CreateLayout()
	{
		// Declared before the initializer so the Click delegate can capture it and re-enable the
		// button later.
		Button checkButton = null;

		return new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(20,-5,10,10),
			InitSubViews = new View[]{
				new LinearLayout(Orientation.Horizontal)
				{
					MarginLeft = -10,
					MarginTop = 15,
					Height = -2,
					Spacing = 10,
					InitSubViews = new View[]{
						new ImageView(new GuiKit.Image("CantabileLogo"))
						{
							Width=64,
							Height=64,
							Gravity = Gravity.Right,
						},
						new LinearLayout(Orientation.Vertical)
						{
							Height = -2,
							InitSubViews = new View[]
							{
								new Label(string.Format("{0} {1}", "Cantabile", AppInfo.GetEditionName()))
								{
									Font = GuiTheme.BoldFont,
								},
								new Label(string.Format("Version {0} Build {1} {2}\n{3}",
									AppInfo.GetVersionShort(), AppInfo.GetBuildNumber(),
									GuiKit.Platform.IsX64 ? "x64" : "x86",
									BuildInfo3.BuildTimestamp)),
								new Label(AppInfo.GetCopyright()),
							}
						}
					}
				},

				new SectionHeader(Localizer.Localize("Pro View Information")),
				new LinearLayout(Orientation.Horizontal)
				{
					Height = -2,
					MarginTop = 5,
					MarginBottom = 5,
					Spacing = 7,
					Gravity=Gravity.VCenter,
					InitSubViews = new View[]{
						enableAutoUpdate=new CheckBox(Localizer.Localize("Automatically check for software updates and email Cantabile website when updates are available"))
						{
							Value=UpdateService.Instance.AutomaticallyCheckForUpdates,
							Gone=!AppInfo.HasEdition(FeatureFlag.SelfUpdate),
						},
						enableBeta=new CheckBox(Localizer.Localize("Enable checking for beta versions"))
						{
							Value=UpdateService.Instance.IsExperimentalEnabled(),
							Gone=!AppInfo.HasEdition(FeatureFlag.SelfUpdate),
						},
						new Label(""){Width=-1},
						checkButton=new Button(Localizer.Localize("Check Now..."))
						{
							Width=140,
							Click=delegate {
								// The button stays disabled while the check runs, and the callback
								// re-enables it on success and failure alike. The beta setting is
								// applied first so the check uses the current box state.
								checkButton.Enabled=false;
								UpdateService.Instance.SetExperimentalEnabled(enableBeta.Checked);
								UpdateService.Instance.CheckForUpdates(false, error => {
									checkButton.Enabled=true;
									// A non-null error shows a warning and stops; otherwise the
									// shell shows the update status.
									if (error != null)
									{
										GuiKit.MessageBox.Warning(string.Format(Localizer.Localize("Update check failed - {0}"), error));
										return;
									}
									AppHost.Shell.ShowUpdateStatus();
								});
							},
						},
					},
				},

				new SectionHeader(Localizer.Localize("Pro View Information")),
				new LinearLayout(Orientation.Horizontal)
				{
					Height = -2,
					MarginTop = 5,
					MarginBottom = 5,
					Spacing = 10,
					Gravity=Gravity.VCenter,
					InitSubViews = new View[]{
						proViewInfo=new Label("")
						{
							Width=-1,
						},
						new Button(Localizer.Localize("Re-Activate Pro View..."))
						{
							Width=140,
							Click=ActivateLicense,
						},
					},
				},

				new SectionHeader(Localizer.Localize("Remote Desk Band")),
				new LinearLayout(Orientation.Horizontal)
				{
					Height = -2,
					MarginTop = 5,
					MarginBottom = 5,
					Spacing = 10,
					Gravity=Gravity.VCenter,
					InitSubViews = new View[]{
						new Label(Localizer.Localize("Install or uninstall the Cantabile remote desk band from Windows system menu bar."))
						{
							Width=-1,
						},
						new Button(Localizer.Localize("Install"))
						{
							Width=140,
							Click = delegate {
								// The Install and Uninstall buttons each only open a web page
								// through Platform.OpenURL.
								GuiKit.Platform.OpenURL("https://www.project.example/");
							}
						},
						new Button(Localizer.Localize("Uninstall"))
						{
							Width=140,
							Click = delegate {
								GuiKit.Platform.OpenURL("https://www.project.example/support");
							}
						},
						new Button(Localizer.Localize("Debug..."))
						{
							Width=140,
							Click = delegate {
								// This branch runs only when keys 17 and 18 are both held. With
								// key 16 also held, it starts native logging and then opens the
								// page. Otherwise it throws a test exception and the page is not
								// opened.
								if (GuiKit.Keyboard.IsKeyPressed(17) && GuiKit.Keyboard.IsKeyPressed(18))
								{
									if (GuiKit.Keyboard.IsKeyPressed(16))
									{
										NativeLogBridge.StartNativeLog();
									}
									else
									{
										throw new InvalidOperationException("Test exception");
									}
								}
								GuiKit.Platform.OpenURL("https://www.project.example/debug");
							}
						},
					},
				},

				new SectionHeader(Localizer.Localize("Reset Window Layouts")),
				new LinearLayout(Orientation.Horizontal)
				{
					Height = -2,
					MarginTop = 5,
					MarginBottom = 5,
					Spacing = 10,
					Gravity=Gravity.VCenter,
					InitSubViews = new View[]{
						new Label(string.Concat(
							Localizer.Localize("Clear the saved layout of all Cantabile's windows.  "),
							Localizer.Localize("Useful if you've minimized or \n"),
							Localizer.Localize("closed a window and can't get it back.  "),
							Localizer.Localize("Will take effect "),
							Localizer.Localize("the next time "),
							Localizer.Localize("you start Cantabile.")))
						{
							Width=-1,
						},
						new Button(Localizer.Localize("Reset"))
						{
							Width=140,
							Click = delegate {
								GuiKit.Platform.OpenURL("https://www.project.example/releasenotes");
							}
						},
					},
				},
			}
		};
	}
}

/*
 * Shows an available update with its message, a changelog built from all available builds, and
 * buttons that depend on a three-way state. The constructor builds the layout first and calls
 * SetState last, because SetState changes the status label and buttons created in that layout. The
 * dialog starts in LinkRedirect when the preferred build is newer than the current host's
 * subscription expiry. In that case it also hands OnSubscriptionChecked to
 * AboutInfoFormatter.xmz.xof, and the result passed back to that method switches the dialog to
 * Notification or BetaNotification. Confirming opens the download address.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.Globalization;
using System.Linq;

public sealed class UpdateDialog : Dialog
{
	Button downloadButton;
	Button skipButton;
	GuiKit.Forms.Label statusLabel;
	GuiKit.Forms.Button homePageButton;
	GuiKit.Forms.Button moreInfoButton;
	UpdateService updateService;

	public UpdateDialog(UpdateService updateService)
	{
		this.updateService = updateService;
		this.Title = Localizer.Localize(StringTable2.cca(-1952089261));

		var info = this.updateService.UpdateInfo;

		// Check whether the latest build was released after the subscription expired
		bool isBeta = false;
		// The preferred build can be null; every later use guards it, including the build number
		// in the version label, which uses latest?.
		var latest = this.updateService.GetPreferredBuild();
		{
			var existingVersion = AppInfo.GetCurrentHost();
			DateTime latestReleaseDt;
			// The release date is parsed with the invariant culture and read as UTC. The expiry is
			// compared as Unix milliseconds. A date that does not parse leaves isBeta false.
			if (existingVersion != null && existingVersion.SubscriptionExpiry != null && latest != null && DateTime.TryParse(latest.ReleaseDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out latestReleaseDt) && latestReleaseDt > UnixTime.FromUnixMilliseconds(existingVersion.SubscriptionExpiry.Value))
			{
				isBeta = true;

				AboutInfoFormatter.xmz.xof(AppInfo.GetCurrentHost(), latestReleaseDt, OnSubscriptionChecked);
			}
		}

		// Changelog
		string changeLog = null;
		if (latest != null && latest.Points != null)
		{
			// Points are gathered from all available builds, not only the latest one. Builds whose
			// Points are null are skipped, and the rest are flattened in build order.
			var points = this.updateService.GetAvailableBuilds().Where(x => x.Points != null).SelectMany(x => x.Points).ToList();
			// At most 30 points are joined. With 45 points, 30 are listed and the extra line below
			// is formatted with 45 - 30 = 15.
			changeLog = string.Join(StringTable2.cca(-1952101417), points.Take(30).Select(x => string.Format(StringTable2.cca(-1952089399), x)));
			if (points.Count > 30)
				changeLog += string.Format(StringTable2.cca(-1952089224), points.Count - 30);
		}

		this.Content = new LinearLayout(Orientation.Horizontal)
		{
			Padding = new EdgeInsets(10),
			Spacing = 10,
			MinWidth = 550,
			InitSubViews = new View[]
			{
				new ImageView( new Image(StringTable2.cca(-1952089241))) { Width=38, Height=38 },
				new LinearLayout(Orientation.Vertical)
				{
					Spacing = 10,
					InitSubViews = new View[]
					{
						new Label(Localizer.Localize(StringTable2.cca(-1952089291))) { Font=SystemMetrics.BoldSystemFont },

						new Label(info.Message) { Width = 380, Gone = String.IsNullOrEmpty(info.Message) },
						new Label(changeLog) { Width = 360, MarginLeft=15, Gone = String.IsNullOrEmpty(changeLog) },
						new Label(string.Format(Localizer.Localize(StringTable2.cca(-1952089091)), AppInfo.GetBuildNumber(), latest?.GetBuildNumber())),
						statusLabel=new GuiKit.Forms.Label( StringTable2.cca(-1952099202)){Font=SystemMetrics.BoldSystemFont, Visible =false, Width=-1 },
						new LinearLayout(Orientation.Horizontal)
						{
							Width = -1,
							Height = -2,
							Gravity = Gravity.Right | Gravity.VCenter,
							Spacing = 5,
							InitSubViews= new View[]
							{
								homePageButton = new GuiKit.Forms.Button(Localizer.Localize(StringTable2.cca(-1952089199))) { Visible = false, Click= ()=>
								{
									Platform.OpenURL(StringTable2.cca(-1952089352));
								}},
								skipButton = new GuiKit.Forms.Button(Localizer.Localize(StringTable2.cca(-1952089157))) { Visible = false, Click = ()=>
								{
									// Clicking this button calls AboutInfoFormatter.xmz.xnr and
									// nothing else, so the dialog stays open.
									AboutInfoFormatter.xmz.xnr();
								} },
								moreInfoButton=new GuiKit.Forms.Button(Localizer.Localize(StringTable2.cca(-1952089182))){ Click =()=>
								{
									Platform.OpenURL(info.MoreInfoUrl);
									// Unlike the download button, this one closes the dialog
									// itself after opening the address, without going through
									// OnOK.
									Close();
								}, Gone=info.MoreInfoUrl == null},
								downloadButton=new GuiKit.Forms.Button(Localizer.Localize(StringTable2.cca(-1952090037))){ Gone=info.DownloadUrl == null, IsDefault=true },
								new GuiKit.Forms.Button(Localizer.Localize(StringTable2.cca(-1952100503))) {IsCancel = true }
							}
						}
					}
				}
			}
		};

		SetState(isBeta ? UpdateState.LinkRedirect : UpdateState.Notification);

	}

	/// <summary>
	/// Switches the status text, the home page and skip buttons, and which button is the default
	/// between the three states. Only BetaNotification shows the skip button and makes it the
	/// default. The other two states make download the default.
	/// </summary>
	void SetState(UpdateState st)
	{
		switch (st)
		{
			case UpdateState.BetaNotification:
				statusLabel.Text = Localizer.Localize(StringTable2.cca(-1952089992));
				statusLabel.Visible = true;
				homePageButton.Gone = false;
				skipButton.Gone = false;
				skipButton.IsDefault = true;
				downloadButton.IsDefault = false;
				break;

			case UpdateState.LinkRedirect:
				statusLabel.Text = Localizer.Localize(StringTable2.cca(-1952090051));
				statusLabel.Visible = true;
				homePageButton.Gone = true;
				skipButton.Gone = true;
				skipButton.IsDefault = false;
				downloadButton.IsDefault = true;
				break;

			case UpdateState.Notification:
				statusLabel.Visible = false;
				homePageButton.Gone = true;
				skipButton.Gone = true;
				skipButton.IsDefault = false;
				downloadButton.IsDefault = true;
				break;
		}

		// This runs after every state change. The more-info button is shown exactly when the skip
		// button is hidden and a more-info address exists.
		moreInfoButton.Gone = !skipButton.Gone || updateService.UpdateInfo.MoreInfoUrl == null;
	}


	public override void OnOK()
	{
		// The download button is the default button, so confirming the dialog opens DownloadUrl
		// and then lets the base dialog finish.
		Platform.OpenURL(updateService.UpdateInfo.DownloadUrl);
		base.OnOK();
	}

	protected override void OnWillAppear()
	{
		// Focus goes to the download button even when it is hidden because there is no download
		// address.
		downloadButton.TakeFocus();
	}

	/// <summary>
	/// Receives the subscription check result: an expired subscription falls back to the plain
	/// notification, and any other result shows the beta state with the skip button.
	/// </summary>
	void OnSubscriptionChecked(bool expired)
	{
		if (expired)
			SetState(UpdateState.Notification);
		else
			SetState(UpdateState.BetaNotification);
	}

	private enum UpdateState
	{
		Notification,
		LinkRedirect,
		BetaNotification,
	}
}

/*
 * Builds the list of pages for the application options dialog and runs that dialog. Wizard mode
 * uses a fixed five-page list. Otherwise it uses the full list, adding two extra pages in the
 * Professional edition. The first page shown is the one matching the requested type, or else the
 * one whose title was remembered from last time. Show pauses the shell and host, runs the dialog
 * modally, and on OK saves the settings and follows up on them. It then either restarts the
 * application or resumes audio. OnOK and OnClose record the selected page's title for the next
 * non-wizard opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using Cantabile.Core;

internal sealed class ApplicationOptionsDialog : GuiKit.OptionsDialog
{
	public ApplicationOptionsDialog(Type pageOpen, bool wizardMode) : base(wizardMode)
	{
		if (wizardMode)
		{
			Pages = new OptionsPage[]
			{
				new AboutOptionsPage(),
				new AudioSettingsPage(),
				new MidiOptionsPage(),
				new MidiClockOptionsPage(),
				new PluginOptionsPage()
			};

			Title = Localizer.Localize(Strings.Options_Wizard_TitleBanner);
			return;
		}

		var temp = new List<OptionsPage>()
		{
			new GeneralOptionsPage(),
			new AudioSettingsPage(),
			new MidiOptionsPage(),
			new MidiClockOptionsPage(),
			new PluginOptionsPage(),
			new StartupOptionsPage(),
			new PathsOptionsPage(),
			new InputOptionsPage(),
			new ShortcutOptionsPage(),
			new PreferencesPage(),
			new DebugOptionsPage(),
			new UpdatesPage()
		};

		if (AppInfo.HasEdition(FeatureFlag.Professional))
		{
			// FindFirstIndex runs on the list as already changed, so Extensions lands just before
			// Startup and External Tools just before Preferences.
			temp.Insert(EnumerableExtensions.FindFirstIndex(temp, a => a is StartupOptionsPage), new ExtensionsOptionsPage());
			temp.Insert(EnumerableExtensions.FindFirstIndex(temp, a => a is PreferencesPage), new ExternalToolsOptionsPage());
		}

		Pages = temp.ToArray();

		OptionsPage selectedPage;
		if (pageOpen == null)
		{
			// The title is matched to the remembered one. If nothing matches, selectedPage is null
			// and IndexOf gives -1.
			selectedPage = Pages.FirstOrDefault(a => a.Title == AppHost.Shell.LastSelectedOptionsPage);
			SelectedPageIndex = Array.IndexOf(Pages, selectedPage);
			return;
		}

		OptionsPage selectedPageByType = Pages.FirstOrDefault(a => a.GetType() == pageOpen);
		SelectedPageIndex = Array.IndexOf(Pages, selectedPageByType);
	}

	public static void Show(Type pageOpen, bool wizardMode)
	{
		AppHost.Shell.SetActive(false);
		// This is read before Deactivate so that audio can be resumed at the end exactly when it
		// was running before.
		bool wasRunning = HostController.GetInstance().GetAudioEngine().IsRunning();
		HostController.GetInstance().Deactivate();
		PluginLibrary pluginLibrary = HostController.GetInstance().GetCommandRouter();
		// The path from before the dialog is compared after OK, so a full plugin rescan happens
		// only when the path changed.
		string oldPluginPath = pluginLibrary.VstPluginPath;

		var dlg = new ApplicationOptionsDialog(pageOpen, wizardMode);
		dlg.MinimumSize = new Size(wizardMode ? 655 : 800, wizardMode ? 520 : 560);
		if (dlg.DoModal())
		{
			Application.TrapExceptions = (HostController.GetInstance().GetDebugFlags() & DebugFlags.AbortOnManagedException) == 0;
			HostController.GetInstance().NotifySessionChanged();
			HostController.GetInstance().SaveSettings();

			if (pluginLibrary.VstPluginPath != oldPluginPath)
			{
				pluginLibrary.ScanPlugins(true);
			}

			if (AppHost.Shell.NeedsRestart() && MessageBox.PromptYesNo(Localizer.Localize(Strings.Options_PromptRestart)))
			{
				AppHost.Shell.Restart();
				// Returning here skips both the audio resume and the song note below.
				return;
			}
		}

		// Reached after Cancel, or after OK without a restart. Only one of resuming audio or
		// logging the note happens.
		if (wasRunning)
		{
			HostController.GetInstance().StartAudio();
			return;
		}

		if (HostController.GetInstance().GetCurrentSong() != null)
		{
			HostController.GetInstance().GetLogManager().Append(Strings.Options_SongReloadNote);
			HostController.GetInstance().GetLogManager().Flush();
		}
	}

	private void SaveLastSelectedPage()
	{
		if (!WizardMode)
		{
			// The title is stored rather than the index, so the lookup when the dialog next opens
			// still works if pages are added or reordered.
			AppHost.Shell.LastSelectedOptionsPage = Pages[SelectedPageIndex].Title;
		}
	}

	public override void OnOK()
	{
		SaveLastSelectedPage();
		base.OnOK();
	}

	public override void OnClose()
	{
		SaveLastSelectedPage();
		base.OnClose();
	}
}

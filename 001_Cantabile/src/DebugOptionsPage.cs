/*
 * Builds an options page whose checkboxes and two combo boxes mirror the host's debug flags and
 * the audio engine's profiler settings, and writes them back on apply. Each checkbox reads its
 * flag from HostController when it is constructed. ApplyChanges recomputes the whole flag set by
 * OR-ing the contribution of every DebugFlagCheckBox found among the form's subviews. The profiler
 * combo boxes are stored in fields while the layout is built, so CreateLayout must run before
 * ApplyChanges reads them.
 */
using System.Linq;

using GuiKit;
using GuiKit.Forms;
using Cantabile.Core;

sealed class DebugOptionsPage : OptionsPage
{
	/// <summary>
	/// A checkbox bound to one flag bit. With invert set, a ticked box means the bit is clear, so
	/// both directions of the mapping live here and ApplyChanges needs no per-flag logic. Every
	/// checkbox on this page passes invert false.
	/// </summary>
	sealed class DebugFlagCheckBox : CheckBox
	{
		DebugFlags m_Flag;
		bool m_Invert;

		public DebugFlagCheckBox(string text, DebugFlags f, bool invert = false) 
			: base(text)
		{
			m_Flag = f;
			m_Invert = invert;

			// Checked is seeded from the flags as they stand when the box is created.
			if (m_Invert)
			{
				Checked = (HostController.GetInstance().GetDebugFlags() & f) == 0;
			}
			else
			{
				Checked = (HostController.GetInstance().GetDebugFlags() & f) != 0;
			}
		}

		/// <summary>
		/// Returns the flag bit when the box's state means the flag should be set, otherwise None.
		/// For example, with invert true an unticked box returns m_Flag and a ticked one returns
		/// None.
		/// </summary>
		public DebugFlags GetFlagContribution()
		{
			if (m_Invert)
			{
				if (Checked)
					return DebugFlags.None;

				return m_Flag;
			}
			else
			{
				if (Checked)
					return m_Flag;

				return DebugFlags.None;
			}
		}
	}
	/// <summary>
	/// Assigned inside the layout initializer in CreateLayout and read back by ApplyChanges.
	/// </summary>
	ComboBox<int> m_cbProfilerLevel;
	ComboBox<int> m_cbProfilerHistory;

	public DebugOptionsPage()
		: base(Strings.Options_Logging)
	{
	}


	public override GuiKit.Forms.View CreateLayout()
	{
		// Get options
		var options = HostController.GetInstance().GetDebugFlags();

		var layout = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(20, -5, 10, 10),
			InitSubViews = new View[]
			{
				new SectionHeader(Strings.DebugOptions_LogHeader),
				new LinearLayout(Orientation.Horizontal)
				{
					MarginTop = 15,
					Height = -2,
					InitSubViews = new View[]
					{
						new LinearLayout(Orientation.Vertical)
						{
							Height = -2,
							Width = -2,
							InitSubViews = new View[]
							{
								new DebugFlagCheckBox(Strings.DebugOptions_LogToFile, DebugFlags.LogToFile, false),
								new DebugFlagCheckBox(Strings.DebugOptions_AppendToLog, DebugFlags.LogAppendFile, false),
								new DebugFlagCheckBox(Strings.DebugOptions_EnableWriteThrough, DebugFlags.LogFileWriteThrough, false),
								new DebugFlagCheckBox(Strings.DebugOptions_OutputToConsole, DebugFlags.LogToConsole, false),
								new DebugFlagCheckBox(Strings.DebugOptions_VerboseLogging, DebugFlags.LogVerbose, false),
							}
						},
						new LinearLayout(Orientation.Vertical)
						{
							Height = -2,
							Width = -2,
							MarginLeft = 15,
							InitSubViews = new View[]
							{
								new DebugFlagCheckBox(Strings.DebugOptions_LogVstMidi, DebugFlags.LogVstMidiEvents, false),
								new DebugFlagCheckBox(Strings.DebugOptions_LogMappings, DebugFlags.LogBindings, false),
								new DebugFlagCheckBox(Strings.DebugOptions_LogMidiInput, DebugFlags.LogMidiInEvents, false),
								new DebugFlagCheckBox(Strings.DebugOptions_LogMidiOutput, DebugFlags.LogMidiOutEvents, false),
								new DebugFlagCheckBox(Strings.DebugOptions_LogMidiDeviceSetup, DebugFlags.LogMidiDeviceManager, false),
							}
						}
					}
				},
				new Button(Strings.DebugOptions_OpenLogFolder)
				{
					MarginTop = 15,
					Click = () => GuiKit.Platform.OpenFolderInShell(HostController.GetInstance().GetDataFolder())
				},

				new SectionHeader(Strings.DebugOptions_DebugHeader),
                new GridLayout()
                {
                    Height = -2,
                    Columns = GridMetrics.Repeat(2, -2),
                    ColumnSpacing = 10,
                    RowSpacing = 5,

                    InitSubViews = new View[]
                    {
                        new Label(Strings.DebugOptions_UserInterfaceProfiler),
                        m_cbProfilerLevel = new ComboBox<int>()
                        {
                            FormatItem = x => {
                                // Maps each of the four ProfilerLevel values to its label; any
                                // other value shows as "???".
                                switch (x)
                                {
                                    case (int)ProfilerLevel.Off: return Strings.DebugOptions_Profiler_Off;
                                    case (int)ProfilerLevel.OnUIThread: return Strings.DebugOptions_Profiler_OnUiThread;
                                    case (int)ProfilerLevel.IncludeLayout: return Strings.DebugOptions_Profiler_IncludeLayout;
                                    case (int)ProfilerLevel.AllThreads: return Strings.DebugOptions_Profiler_AllThreads;
                                }
                                return "???";
                            },
                            LoadItems = new int[] { (int)ProfilerLevel.Off, (int)ProfilerLevel.OnUIThread, (int)ProfilerLevel.IncludeLayout, (int)ProfilerLevel.AllThreads },
                            SelectedItem = HostController.GetInstance().GetAudioEngine().ProfilerLevel,
                        },

                        new Label(Strings.DebugOptions_UserInterfaceProfilerHistory),
                        m_cbProfilerHistory = new ComboBox<int>()
                        {
                            FormatItem = x => {
                                // Items are treated as seconds: below 60 minutes the label is in
                                // minutes, otherwise in whole hours. 1800 gives 30 minutes; 3600
                                // gives 60, which fails the test, so n = 1 and the singular hour
                                // label is used; 7200 gives n = 2 and the plural label.
                                if ((x / 60) < 60)
                                    return string.Format(Strings.DebugOptions_Profiler_Minutes, (x / 60));
                                else
                                {
                                    int n = x / 3600;
                                    return string.Format("{0} {1}", n, n == 1 ? Strings.DebugOptions_Profiler_Hour : Strings.DebugOptions_Profiler_Hours);
                                }
                            },
                            LoadItems = new int[] { 5*60, 15*60, 30*60, 60*60, 120*60 },
                            SelectedItem = HostController.GetInstance().GetAudioEngine().ProfilerHistoryLength,
                        }
                    }
                },

                new SectionHeader(Strings.DebugOptions_CrashReportingHeader),
				new DebugFlagCheckBox(Strings.DebugOptions_EnableMiniCrashDumps, DebugFlags.GenerateCrashDump, false),
				new DebugFlagCheckBox(Strings.DebugOptions_EnableFullCrashDumps, DebugFlags.IncludeDataSegmentsInCrashDump, false) 
				{ 
					MarginLeft = 15
				},

				new DebugFlagCheckBox(Strings.DebugOptions_AbortOnManagedException, DebugFlags.AbortOnManagedException, false),
				new DebugFlagCheckBox(Strings.DebugOptions_DisableAudioEngineTimeouts, DebugFlags.DisableAudioEngineTimeouts, false),
				new DebugFlagCheckBox(Strings.DebugOptions_DisableCleanShutdownChecks, DebugFlags.DisableCleanShutdownCheck, false),
				new DebugFlagCheckBox(Strings.DebugOptions_IgnoreAsioResetRequests, DebugFlags.IgnoreAsioResetRequests, false),
			}
		};

		return layout;
	}

	/// <summary>
	/// Rebuilds the flags from None rather than editing oldFlags, so any bit with no matching
	/// checkbox on the form ends up cleared.
	/// </summary>
	public override void ApplyChanges()
	{
		var oldFlags = HostController.GetInstance().GetDebugFlags();

        DebugFlags newFlags = DebugFlags.None;
        // Checkboxes are found by type, so a new DebugFlagCheckBox added anywhere in the layout is
        // picked up here with no other change.
        foreach (var cb in Form.AllSubViews(false, false).OfType<DebugFlagCheckBox>())
        {
            newFlags |= cb.GetFlagContribution();
        }
		HostController.GetInstance().SetDebugFlags(newFlags);

		// Acts only when console logging goes from on to off; turning it on, or leaving it
		// unchanged, skips this call.
		if ((oldFlags & DebugFlags.LogToConsole)!=0 && (newFlags & DebugFlags.LogToConsole)==0)
		{
			AppHost.Shell.ToggleTracePanel(true);
		}

        // Profiler settings go straight to the audio engine and are not part of the debug flags.
        HostController.GetInstance().GetAudioEngine().ProfilerLevel = m_cbProfilerLevel.SelectedItem;
        HostController.GetInstance().GetAudioEngine().ProfilerHistoryLength = m_cbProfilerHistory.SelectedItem;
    }
}

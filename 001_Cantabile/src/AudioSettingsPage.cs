/*
 * Runs the audio engine options page: the user picks an audio driver, the page opens a trial
 * session on it to list the sample rates and buffer sizes it offers, shows an estimated latency,
 * and ApplyChanges writes the chosen values back to the engine. CreateLayout assigns the control
 * fields, and OnDidLoad then fills them from the engine's current settings and opens the session.
 * Driver picks, rate and buffer changes and the session's Changed event all lead to CreateSession
 * or the Update methods, which keep the combos in line with the open session. The page owns that
 * session and disposes it when replacing it or unloading.
 */
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

class AudioSettingsPage : OptionsPage
{
    public AudioSettingsPage() : base(Localizer.Localize("Audio Engine")) { }

    /// <summary>
    /// Trial driver instance opened for the selected driver; null when no driver is known or
    /// opening it threw. It is disposed before being replaced and in OnWillUnload.
    /// </summary>
    AudioSession session;
    /// <summary>
    /// Set after the driver's own control panel has been shown, so OnWillDisappear reopens the
    /// session and re-reads whatever was changed there.
    /// </summary>
    bool driverChanged;
    Button DriverButton;
    Button AsioOptionsButton;
    ComboBox<int> SampleRateCombo;
    ComboBox<int> BufferSizeCombo;
    CheckBox BufferingCheck;
    ComboBox<int> NumThreadsCombo;
    ComboBox<string> MultiProcessorCombo;
    ComboBox<PagingThreadMode> PagingThreadCombo;
    ComboBox<string> SampleRateConversionQuality;
    ComboBox<DriverItem> PowerPlan;
    CheckBox EnableAudioLimiter;
    CheckBox DoubleEngineCheck;
    TextField AudioLimiterThreshold;
    Label LatencyLabel;
    /// <summary>
    /// Null until OnDidLoad finds the menu entry matching the engine's current driver or the user
    /// picks one; GetSelectedDriver falls back to the engine's spec while it is null.
    /// </summary>
    AudioDevice selectedDriver;
    /// <summary>
    /// Last driver whose open threw. CreateSession skips it, so the same error box is not shown
    /// again on every call; a successful open clears it.
    /// </summary>
    AudioDevice failedDriver;
    Menu DriverMenu;

    /// <summary>
    /// Falls back to the engine's current driver spec when nothing has been picked on this page, so
    /// callers see the driver in use even if no menu entry matched.
    /// </summary>
    public AudioDevice GetSelectedDriver()
    {
        if ( selectedDriver == null )
            return HostController.GetInstance().GetAudioEngine().AudioDriverSpec;
        else
            return selectedDriver;
    }

    /// <summary>
    /// Opens the session lazily. It can still return null when the open fails, so callers must
    /// check the result. A repeated call for a driver that already failed returns null without
    /// retrying, because of the failedDriver check in CreateSession.
    /// </summary>
    public AudioSession GetSession()
    {
        if (GetSelectedDriver() == null)
            return null;

        if (session== null)
            CreateSession();
        return session;
    }

    /// <summary>
    /// Replaces any open session with a fresh one for the selected driver. The old session is
    /// unhooked and disposed first, so only one driver instance is open at a time. If driver A
    /// fails and driver B then opens, failedDriver is cleared, so going back to A tries it again.
    /// </summary>
    void CreateSession()
    {
        // Tidy up
        if (session != null)
        {
            session.Changed -= RefreshDriverUI;
            session.Dispose();
            session = null;
        }

        // Nothing to do?
        if (GetSelectedDriver() == null)
            return;

        // Already tried?
        if (GetSelectedDriver() == failedDriver)
            return;

        // Try and create
        try
        {
            session = HostController.GetInstance().GetAudioEngine().CreateDriverInstance(GetSelectedDriver());
        }
        catch (Exception x)
        {
            // The error is reported once here; recording the driver stops the lazy path in
            // GetSession from reopening it and showing the box again.
            MessageBox.Error(x.Message);
            failedDriver = GetSelectedDriver();
            return;
        }

        // Did it
        failedDriver = null;
        // Hooked only after a successful open. Every hook must be paired with the unhook in
        // CreateSession or OnWillUnload.
        session.Changed += RefreshDriverUI;
    }

    public override void OnDidLoad()
    {
        base.OnDidLoad();

        // Power plan
        PowerPlan.SelectedItem = PowerPlan.Items.Where(x => x.IsSelected).FirstOrDefault();

        // Driver list
        Menu m;
        m = DriverMenu = new Menu(null);

        // Starting from the Null host type, the loop adds a separator before the first entry and
        // again whenever the device type changes, so drivers of each type are grouped. This holds
        // only if the engine lists them grouped by type.
        var last = AudioDriverHost.Null;
        foreach (var d in HostController.GetInstance().GetAudioEngine().ListDriverSpecs())
        {
            if (d.GetDeviceType() != last)
                m.Items.Add(new MenuSeparator());

            var mi = new MenuItem(d.GetDisplayName());
            mi.Tag = d;
            // The match uses IsSameDevice rather than reference equality, but selectedDriver is
            // then set to this list instance, so the later Tag == selectedDriver checks in
            // OnDriverSelected find it.
            mi.Checked = d.IsSameDevice(HostController.GetInstance().GetAudioEngine().AudioDriverSpec);
            mi.Clicked = OnDriverSelected;
            if (mi.Checked)
            {
                DriverButton.Text = d.GetDisplayName();
                selectedDriver = d;
            }

            m.Items.Add(mi);

            last = d.GetDeviceType();
        }

        DriverButton.PopupMenu = m;

        // Create driver
        CreateSession();

        // Thread pool size
        for (int i = 0; i <= AudioEngine.GetThreadCount(); i++)
            NumThreadsCombo.Items.Add(i);

        NumThreadsCombo.SelectedItem = HostController.GetInstance().GetAudioEngine().ThreadPoolSize;
        MultiProcessorCombo.SelectedIndex = (int)HostController.GetInstance().GetAudioEngine().MultiProcessorMode;
        PagingThreadCombo.SelectedItem = HostController.GetInstance().GetAudioEngine().PagingThreadMode;
        SampleRateConversionQuality.SelectedIndex = (int) HostController.GetInstance().GetAudioEngine().SampleRateConversionQuality;
        EnableAudioLimiter.Checked = HostController.GetInstance().GetAudioEngine().EnableAudioLimiter;
        // Stored as a fraction and shown as a whole percentage, rounded by adding 0.5 before
        // truncating: 0.755 becomes 75.5 + 0.5 = 76.0, shown as 76.
        AudioLimiterThreshold.Text = string.Format("{0}", (int) (HostController.GetInstance().GetAudioEngine().AudioLimiterThreshold * 100 + 0.5f));
        DoubleEngineCheck.Checked = HostController.GetInstance().GetAudioEngine().DoublePrecisionAudio;

        // Buffers
        BufferingCheck.Checked = HostController.GetInstance().GetAudioEngine().BufferCount > 0;

        // Update ui
        UpdateSampleRateUI();
        UpdateBufferSizeUI();
        UpdateLatency();
    }

    /// <summary>
    /// Unhooks before disposing so a late Changed event cannot reach a page that is unloading.
    /// </summary>
    public override void OnWillUnload()
    {
        if ( session != null)
        {
            session.Changed -= RefreshDriverUI;
            session.Dispose();
            session = null;
        }


        base.OnWillUnload();
    }

    /// <summary>
    /// Rebuilds the rate list from the session. With no session the combo is emptied and disabled,
    /// and UpdateLatency then shows N/A.
    /// </summary>
    void UpdateSampleRateUI()
    {
        SampleRateCombo.Items.Clear();
        if (session == null)
        {
            SampleRateCombo.Enabled = false;
            return;
        }

        SampleRateCombo.Enabled = true;
        SampleRateCombo.Items.AddRange(session.GetSampleRates());
        SampleRateCombo.SelectedItem = session.GetSampleRate();

        // Fall backs
        if (SampleRateCombo.SelectedIndex < 0)
            SampleRateCombo.SelectedItem = 44100;
        if (SampleRateCombo.SelectedIndex < 0)
            SampleRateCombo.SelectedItem = 48000;
        if (SampleRateCombo.SelectedIndex < 0)
            SampleRateCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Works like UpdateSampleRateUI. When the session's current size is not listed, 256 is tried
    /// before the first entry.
    /// </summary>
    void UpdateBufferSizeUI()
    {
        BufferSizeCombo.Items.Clear();
        if (session == null)
        {
            BufferSizeCombo.Enabled = false;
            return;
        }

        BufferSizeCombo.Enabled = true;
        BufferSizeCombo.Items.AddRange(session.GetBufferSizes());
        BufferSizeCombo.SelectedItem = session.GetBufferSize();

        // Fall backs
        if (BufferSizeCombo.SelectedIndex < 0)
            BufferSizeCombo.SelectedItem = 256;
        if (BufferSizeCombo.SelectedIndex < 0)
            BufferSizeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Latency in ms is buffer frames times 1000 divided by the rate, doubled when the extra buffer
    /// is on. For example, 256 frames at 48000 gives 256*1000/48000 = 5.3ms, or 10.7ms with the
    /// checkbox on. The rate must be positive, which skips the -1 "&lt;Match Audio Device&gt;"
    /// entry and avoids dividing by zero.
    /// </summary>
    void UpdateLatency()
    {
        if (BufferSizeCombo.SelectedIndex>=0 && SampleRateCombo.SelectedIndex >= 0 && SampleRateCombo.SelectedItem > 0)
        { 
            var latency = BufferSizeCombo.SelectedItem  * (BufferingCheck.Checked ? 2 : 1) * 1000.0 / SampleRateCombo.SelectedItem;
            LatencyLabel.Text = string.Format(Localizer.Localize("Approx {0:0.0}ms"), latency);
        }
        else
        {
            LatencyLabel.Text = "N/A"; 
        }
    }

    /// <summary>
    /// The session is reopened before the button and check marks are updated. If the open fails,
    /// the page still shows the new driver as selected, with disabled combos.
    /// </summary>
    void OnDriverSelected(MenuItem mi)
    {
        var drv = (AudioDevice)mi.Tag;
        selectedDriver = drv;

        ReloadDriver();

        // Update button text
        DriverButton.Text = selectedDriver.GetDisplayName();

        // Update check marks
        foreach ( var m in DriverMenu.Items.OfType<MenuItem>())
            m.Checked = m.Tag == selectedDriver;

        // Update options ui
        var options = GetMidiOptionsPage();
        // The MIDI options page is made to load so its driver-dependent items exist before
        // RefreshDriverUI next refreshes them.
        options.EnsureLoaded();
    }

    MidiOptionsPage GetMidiOptionsPage()
    {
        // Single throws unless the dialog holds exactly one MidiOptionsPage, so this page assumes
        // that sibling is always present.
        return base.OptionsDialog.Pages.OfType<MidiOptionsPage>().Single();
    }

    void ReloadDriver()
    {
        CreateSession();
        RefreshDriverUI();
    }

    /// <summary>
    /// Also the handler for the session's Changed event, so driver-side changes rebuild the rate
    /// and size lists, the latency and the MIDI page's items.
    /// </summary>
    void RefreshDriverUI()
    {
        UpdateSampleRateUI();
        UpdateBufferSizeUI();
        UpdateLatency();

        // Update ASIO control panel state
        GetMidiOptionsPage().RefreshItems();
    }

    /// <summary>
    /// Settings changed in the driver's own control panel are read back only by reopening the
    /// session, which happens once here when the user leaves the page.
    /// </summary>
    public override void OnWillDisappear()
    {
        base.OnWillDisappear();

        // Driver changed?
        if (driverChanged)
        {
            // Update drivers
            ReloadDriver();
            driverChanged = false;
        }
    }


    public override void ApplyChanges()
    {
        var s = HostController.GetInstance().GetAudioEngine();

        // The warning is shown only when the mode is changing to a non-Off value. Declining resets
        // the combo to Off, so the assignment below stores Off.
        if (s.PagingThreadMode != PagingThreadCombo.SelectedItem)
        {
            if (PagingThreadCombo.SelectedItem != PagingThreadMode.Off)
            {
                if (!MessageBox.PromptYesNo(Localizer.Localize("Enabling background disk paging is a feature intended only for very sophisticated Cantabile set-ups and is extremely likely to cause all sorts of unwanted side effects and could cause Cantabile to crash.\n\nWARNING: DO NOT USE BACKGROUND DISK PAGING UNLESS YOU HAVE ACCESS TO HARDWARE AND SOFTWARE DEBUGGING TOOLS AND UNDERSTAND HOW TO USE THEM.\n\nAre you sure you want to enable this mode?")))
                {
                    PagingThreadCombo.SelectedItem = PagingThreadMode.Off;
                }
            }
        }

        // The driver spec is always written, but rate and buffer size are stored only when a
        // session is open, since the combos are empty otherwise.
        s.AudioDriverSpec = GetSelectedDriver();

        if (session != null)
        {
            s.SetDriverSettings(GetSelectedDriver(), new AudioConfig()
            {
                BufferSize = BufferSizeCombo.SelectedItem,
                SampleRate = SampleRateCombo.SelectedItem,
            });
        }

        s.ThreadPoolSize = NumThreadsCombo.SelectedItem;
        s.MultiProcessorMode = (MultiProcessorMode)MultiProcessorCombo.SelectedIndex;
        s.PagingThreadMode = PagingThreadCombo.SelectedItem;
        s.SampleRateConversionQuality = (SrcQuality)SampleRateConversionQuality.SelectedIndex;
        s.EnableAudioLimiter = EnableAudioLimiter.Checked;
        s.DoublePrecisionAudio = DoubleEngineCheck.Checked;
        s.BufferCount = BufferingCheck.Checked ? 1 : 0;
        // A null Value is the "<Don't change>" entry from GetPowerPlans.
        s.PowerPlan = PowerPlan.SelectedItem?.Value;
        // The threshold is read and validated last, after the other settings have already been
        // assigned to the engine. A valid entry such as 80 is stored as 0.8.
        var thresh = AudioLimiterThreshold.GetValue<int>(Localizer.Localize("Audio limiter threshold"));
        AudioLimiterThreshold.Validate(thresh >= 1 && thresh <= 99, Localizer.Localize("Please specify an audio limiter threshold (percentage) between 1 and 99"));
        s.AudioLimiterThreshold = thresh / 100.0f;
    }

    void ShowAsioControlPanel()
    {        
        if (session != null)
        {
            // Depending on HasControlPanel, the driver's own panel is shown or an in-app settings dialog. The
            // panel route marks the driver as changed, so the session is reopened when the page
            // disappears and the settings made there are picked up.
            if (session.HasControlPanel())
            {
                session.ShowControlPanel(IntPtr.Zero);
                driverChanged = true;
            }
            else
            {
                // The lookup result is used only when it is an AudioDriverSetup; otherwise nothing
                // is shown.
                var d = HostController.GetInstance().GetAudioEngine().FindMultiDriverConfig(GetSelectedDriver()) as AudioDriverSetup;
                if (d != null)
                {
                    var dlg = new DeviceSettingsDialog(d);
                    dlg.DoModal();
                }
            }
        }
    }

    /// <summary>
    /// After the session takes the new rate, the buffer size list is re-read from it so the combo
    /// matches what the session reports for that rate.
    /// </summary>
    void OnSampleRateChanged()
    {
        if (session != null)
        {
            session.SetSampleRate(SampleRateCombo.SelectedItem);
            UpdateBufferSizeUI();
        }
        UpdateLatency();
    }

    void OnBufferSizeChanged()
    {
        if (session != null)
        {
            session.SetBufferSize(BufferSizeCombo.SelectedItem);
        }
        UpdateLatency();
    }

    /// <summary>
    /// Checks run in order 0, 1, core count, thread count, so a value matching two of them gets the
    /// first label. With 4 cores and 8 threads: 0 gives "Auto (4)", 4 gives "4 (Core Count)", 8
    /// gives "8 (Thread Count)", 3 gives "3".
    /// </summary>
    static string FormatThreadPoolSize(int count)
    {
        if (count == 0)
            return string.Format(Localizer.Localize("Auto ({0})"), AudioEngine.GetCoreCount());
        if (count == 1)
            return Localizer.Localize("1 (Single Threaded)");
        if (count == AudioEngine.GetCoreCount())
            return string.Format(Localizer.Localize("{0} (Core Count)"), count);
        if (count == AudioEngine.GetThreadCount())
            return string.Format(Localizer.Localize("{0} (Thread Count)"), count);
        return count.ToString();
    }


    /// <summary>
    /// The control fields are assigned inside these initializers, so OnDidLoad can use them only
    /// after this layout has been built. In wizard mode the control panel row and the advanced
    /// section are hidden and the closing note is shown.
    /// </summary>
    public override View CreateLayout()
    {
        return new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(20, -5, 10, 10),
            Spacing= 5,
            InitSubViews = new View[]
            {
                    new SectionHeader(Localizer.Localize("Audio Driver")),

                    new LinearLayout(Orientation.Horizontal)
                    {
                        Gravity = Gravity.Center,
                        Height = LayoutSize.Content,
                        Spacing = 5,
                        InitSubViews = new View[]
                        {
                            new Label(Localizer.Localize("A&udio System:")) { Width = 120 },
                            DriverButton = new Button(Localizer.Localize("Auto Detect Driver")) { HasDropArrow = true, Width = 385 },
                        }
                    },

                    new LinearLayout(Orientation.Horizontal)
                    {
                        Gravity = Gravity.Center,
                        Height = LayoutSize.Content,
                        Spacing = 5,
                        Gone = OptionsDialog.WizardMode,
                        InitSubViews = new View[]
                        {
                            new Label(string.Empty) { Width = 120 },
                            AsioOptionsButton=new Button(Localizer.Localize("&ASIO Control Panel...")) { Width=190, Click=ShowAsioControlPanel },
                        }
                    },

                    new LinearLayout(Orientation.Horizontal)
                    {
                        Gravity = Gravity.Center,
                        Height = LayoutSize.Content,
                        Spacing = 5,
                        MarginTop=5,
                        InitSubViews = new View[]
                        {
                            new Label(Localizer.Localize("Sample Rate:")) { Width = 120 },
                            SampleRateCombo = new ComboBox<int>{ Width = 190, SelectionChanged = OnSampleRateChanged, FormatItem=i=>(i==-1) ? Localizer.Localize("<Match Audio Device>") : string.Format(Localizer.Localize("{0}"),i) },
                        }
                    },

                    new LinearLayout(Orientation.Horizontal)
                    {
                        Gravity = Gravity.Center,
                        Height = LayoutSize.Content,
                        Spacing = 5,
                        InitSubViews = new View[]
                        {
                            new Label(Localizer.Localize("Buffer Size:")) { Width = 120 },
                            BufferSizeCombo = new ComboBox<int>{ Width = 190, SelectionChanged = OnBufferSizeChanged },
                            BufferingCheck = new CheckBox(Localizer.Localize("Use &3 buffer system instead of standard 2 buffer system")) { Click = ()=> UpdateLatency() },
                        }
                    },

                    new LinearLayout(Orientation.Horizontal)
                    {
                        Gravity = Gravity.Center,
                        Height = LayoutSize.Content,
                        Spacing = 5,
                        InitSubViews = new View[]
                        {
                            new Label(Localizer.Localize("Estimated Latency:")) { Width = 120 },
                            LatencyLabel = new Label("...") { Width = 190 },
                        }
                    },

                    #region Advanced Options
                    new LinearLayout(Orientation.Vertical)
                    {
                        Spacing = 5,
                        Gone = OptionsDialog.WizardMode,
                        InitSubViews = new View[]
                        {
                            new SectionHeader(Localizer.Localize("Advanced Options")),

                            new LinearLayout(Orientation.Horizontal)
                            {
                                Gravity = Gravity.Center,
                                Height = LayoutSize.Content,
                                Spacing = 5,
                                InitSubViews = new View[]
                                {
                                    new Label(Localizer.Localize("Thread Pool Size (Actual CPUs x 2 recommended)")) { Width=220},
                                    NumThreadsCombo=new ComboBox<int>() { Width=200, FormatItem=FormatThreadPoolSize, },
                                },
                            },

                            new LinearLayout(Orientation.Horizontal)
                            {
                                Gravity = Gravity.Center,
                                Height = LayoutSize.Content,
                                Spacing = 5,
                                InitSubViews = new View[]
                                {
                                    new Label(Localizer.Localize("Multi Processor Mode")) { Width=220},
                                    MultiProcessorCombo=new ComboBox<string>() { Width=200, LoadItems=new string[] { Localizer.Localize("Normal"), Localizer.Localize("Coherent") }},
                                },
                            },

                            new LinearLayout(Orientation.Horizontal)
                            {
                                Gravity = Gravity.Center,
                                Height = LayoutSize.Content,
                                Spacing = 5,
                                InitSubViews = new View[]
                                {
                                    new Label(Localizer.Localize("Paging Thread Mode")) { Width=220},
                                    PagingThreadCombo=new ComboBox<PagingThreadMode>() { Width=200, FormatItem=(m)=>m==PagingThreadMode.Normal ? Localizer.Localize("Enabled") : m==PagingThreadMode.Aggressive ? Localizer.Localize("Enabled (Aggressive)") : Localizer.Localize("Off"), LoadItems= new PagingThreadMode[]{ PagingThreadMode.Off, PagingThreadMode.Normal, PagingThreadMode.Aggressive}  },
                                },
                            },

                            new LinearLayout(Orientation.Horizontal)
                            {
                                Gone=!AppInfo.HasEdition(FeatureFlag.Advanced),
                                Gravity = Gravity.Center,
                                Height = LayoutSize.Content,
                                Spacing = 5,
                                InitSubViews = new View[]
                                {
                                    new Label(Localizer.Localize("Sample Rate Conversion Quality")) { Width=220},
                                    SampleRateConversionQuality=new ComboBox<string>() { Width=200, LoadItems=new string[] { Localizer.Localize("Fastest"), Localizer.Localize("Medium"), Localizer.Localize("Best") },  },
                                },
                            },

                            new LinearLayout(Orientation.Horizontal)
                            {
                                Gravity = Gravity.Center,
                                Height = LayoutSize.Content,
                                Spacing = 5,
                                InitSubViews = new View[]
                                {
                                    new Label(Localizer.Localize("Power Save Mode")) { Width=220},
                                    PowerPlan=new ComboBox<DriverItem>() { Width=200,  FormatItem= pp=>pp.GetDisplayName(), LoadItems= GetPowerPlans() },
                                },
                            },

                            new LinearLayout(Orientation.Horizontal)
                            {
                                Gravity = Gravity.Center,
                                Height = LayoutSize.Content,
                                Spacing = 5,
                                InitSubViews = new View[]
                                {
                                    EnableAudioLimiter = new CheckBox(Localizer.Localize("Enable the built-in audio limiter with threshold:")) { Width = 220 },

                                    AudioLimiterThreshold = new TextField()
                                    {
                                        Margins = new EdgeInsets(0),
                                        Width = 80,
                                        HasSpinner = true,
                                        SpinnerFunction = TextField.CreateSpinnerFunction(1, 80, 1, 99)
                                    },

                                   new Label(" %"),
                                },
                            },

                            new LinearLayout(Orientation.Vertical)
                            {
                                Gone=!AppInfo.HasEdition(FeatureFlag.DoublePrecision),
                                Height = LayoutSize.Content,
                                Spacing= 4,
                                InitSubViews = new View[]
                                {
                                    DoubleEngineCheck= new CheckBox(Localizer.Localize("Use double precision for audio procesing (increases CPU usage)"))
                                },
                            },
                        },
                    },
                    #endregion

                    new CenteredLabel(Localizer.Localize("High performance audio requires that your operating system is setup correctly - Cantabile cannot do anything about audio glitches if your operating system is not configured correctly for professional audio."))
                    {
                        Gone = !OptionsDialog.WizardMode,
                    }
            }
        };
    }

    /// <summary>
    /// Builds the power plan choices: a null "&lt;Don't change&gt;" item first, then the registered
    /// names in sorted order, each flagged when it equals the current status text. Empty status
    /// text becomes null, which selects the "&lt;Don't change&gt;" item.
    /// </summary>
    IEnumerable<DriverItem> GetPowerPlans()
    {
        // The two GetAudioCore calls can read different states if plans change between them.
        var li = HostController.GetInstance().GetAudioEngine().GetAudioCore().GetRegisteredNames().OrderBy(a => a);
        var current = HostController.GetInstance().GetAudioEngine().GetAudioCore().GetStatusText();
        if (string.IsNullOrEmpty(current))
            current = null;

        var rettiesFirst=Enumerable.Repeat<string>(null, 1).Concat(li).Select(x=>new DriverItem()
        {
            Value = x,
            IsRawText = true,
            IsSelected = x==current
        }).ToList();

        // A current value that is not among the registered names is inserted just after the
        // "<Don't change>" item and selected. For example, names B and A with current C give
        // "<Don't change>", "C (non-standard)", "A", "B".
        if ( !rettiesFirst.Any(x=>x.IsSelected) && !string.IsNullOrEmpty(current))
        {
            rettiesFirst.Insert(1, new DriverItem()
            {
                Value = current,
                IsRawText = false,
                IsSelected = true,
            });
        }

        return rettiesFirst;
    }

    /// <summary>
    /// One power plan entry. A null Value means leave the plan unchanged; IsRawText false marks a
    /// value that was not in the registered list.
    /// </summary>
    class DriverItem
    {
        public string Value;
        public bool IsRawText;
        public bool IsSelected;

        public string GetDisplayName()
        {
            if (Value == null)
                return Localizer.Localize("<Don't change>");
            else if (IsRawText)
                return Value;
            else
                return Value + " (non-standard)";
        }
    }

}

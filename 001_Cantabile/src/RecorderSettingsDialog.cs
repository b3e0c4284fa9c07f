/*
 * Shows a modal dialog for editing one SongSettings object and writes the edits back into it only
 * when ApplyChanges succeeds. Whenever the file path changes, HandleChanged asks MediaPlayerRack
 * for the file's kind and reopens the file as a DeviceControl in _port. That kind and the type of
 * _port decide which of the two route lists is shown, which editor dialog Add and Edit open, and
 * which list is saved. The open source is shared by the list editors, the event viewer and the row
 * formatters through _programNames, and it is disposed when it is replaced or when the dialog
 * disappears.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class RecorderSettingsDialog : Dialog
{
    /// <summary>
    /// Owner object passed on unchanged to the route editor dialogs opened by EditWavePoint and
    /// EditMidiPoint.
    /// </summary>
    private MediaPlayerRack am_app;
    /// <summary>
    /// Settings object read by the constructor and written only by ApplyChanges, after every check
    /// in it has passed.
    /// </summary>
    private SongSettings _project;
    private ListView<ChannelRoute> _wavePoints;
    private ListView<MidiRouteSettings> _midiPoints;
    private Button _butAdd;
    private Button _butSetup;
    private Button _butRemove;
    private Button _butMoveUp;
    private Button _butMoveDown;
    private TextField _textName;
    private TextField _textFilePath;
    private TextField _textCommandTimeout;
    private TextField _textCommandRetryDelay;
    private SpeedSpinnerField _speedSpinner;
    private GainSpinnerField _gainSpinner;
    private IntegerSpinnerField _transposeSpinner;
    private CheckBox _suppressWarnings;
    /// <summary>
    /// Kind of the current path, recomputed by each HandleChanged call; it picks the visible list
    /// in UpdateUI and the list that ApplyChanges saves.
    /// </summary>
    private SourceKind _portType;
    /// <summary>
    /// Source opened from the current path, or null when nothing is open; it is owned here and
    /// disposed before being replaced and when the dialog disappears.
    /// </summary>
    private DeviceControl? _port;
    /// <summary>
    /// Track names of an open MIDI source, in track order, so that a route's SourceTrack can index
    /// it directly; null unless the current kind is Midi.
    /// </summary>
    private List<string?>? _programNames;

    /// <summary>
    /// Builds the whole view tree from the project's current values. The Timeout field round-trips
    /// through GetTempo/SetTempo and the Retry Delay field through
    /// GetTimeSignature/SetTimeSignature; a null value is shown as an empty field.
    /// </summary>
    public RecorderSettingsDialog(MediaPlayerRack app1, SongSettings project1)
    {
        am_app = app1;
        _project = project1;

        Title = Localizer.Localize("Concert Setup");
        Resizeable = true;

        _gainSpinner = new GainSpinnerField { Width = -1 };
        _gainSpinner.SetValue(project1.GetGain());

        _speedSpinner = new SpeedSpinnerField { Width = -1 };
        // The speed spinner is limited to 0.1 through 5 before the stored value is set into it.
        _speedSpinner.SetMinValue(0.1f);
        _speedSpinner.SetMaxValue(5);
        _speedSpinner.SetValue(project1.GetSpeed());

        // The transpose spinner spans two grid columns so the checkbox after it starts a new row
        // of the five-column grid.
        _transposeSpinner = new IntegerSpinnerField { Width = -1, ColumnSpan = 2 };
        _transposeSpinner.SetIntValue(project1.GetTranspose());

        OKCancelButtons lay;

        Content = new LinearLayout(Orientation.Vertical)
        {
            Spacing = 8,
            Padding = new EdgeInsets(10),
            InitSubViews = new View[]
            {
                new TitleLabel(Localizer.Localize("General")),
                new GridLayout
                {
                   Columns = GridMetrics.FromSizes(-2, -1),
                   ColumnSpacing = 8,
                   RowSpacing = 8,
                   MarginLeft = 10,
                   InitSubViews=new View[]
                   {
                       new Label(Localizer.Localize("Name:")){ MinWidth = 60 },
                       _textName = new TextField{ MinWidth=280, Width=-1, Text = project1.GetTrackName() },
                       new Label(Localizer.Localize("File Path:")),
                       _textFilePath = new TextField{ MinWidth=400, Width=-1, Text=project1.GetFilePath(), Changed=HandleChanged },
                       new Label(""),
                       new Button(Localizer.Localize("Browse"))
                       {
                           GravityOverride=Gravity.Right,
                           Click = () =>
                           {
                               FileDialog dlg = new FileDialog();
                               dlg.FileName = _textFilePath.Text;
                               // Filter entries come in label/pattern pairs; each known extension
                               // gets a "*" prefix and the results are joined with ";", so ".wav"
                               // and ".aif" would give "*.wav;*.aif".
                               dlg.LoadFileTypes = new[] { Localizer.Localize("Concert Files"), string.Join(";", MediaPlayerRack.AllMediaExtensions.Select(x=>"*"+x)), Localizer.Localize("Wave Files"), string.Join(";", MediaPlayerRack.AudioFileExtensions.Select(x=>"*"+x)), Localizer.Localize("MIDI Files"), string.Join(";", MediaPlayerRack.MidiFileExtensions.Select(x=>"*"+x)), Localizer.Localize("All"), "*.*" };

                               // If the open dialog is cancelled, the path field and the open
                               // source are left as they were.
                               if (!dlg.PromptOpen())
                                   return;

                               _textFilePath.Text = dlg.FileName;

                               // Called directly so the source is reopened and the lists are
                               // switched for the newly chosen path.
                               HandleChanged();
                           }
                       }
                   }
                },

                new TitleLabel(Localizer.Localize("Performance Start Behaviour")),
                new GridLayout
                {
                    Height=-2,
                   Columns = GridMetrics.Repeat(5, -2),
                   ColumnSpacing = 8,
                   RowSpacing = 8,
                   MarginLeft = 10,
                   InitSubViews=new View[]
                   {
                       new Label(Localizer.Localize("Timeout:")){ MinWidth = 60 },
                       _textCommandTimeout = new TextField{ Text=project1.GetTempo()==null ? string.Empty : project1.GetTempo().ToString() },
                       new Label(Localizer.Localize("Retry Delay:")),
                       _textCommandRetryDelay = new TextField{ Text=project1.GetTimeSignature()==null ? string.Empty : project1.GetTimeSignature().ToString() },
                       new FrameLayout{ Width=100 },
                       new Label(Localizer.Localize("Gain:")),
                       _gainSpinner,
                       new Label(Localizer.Localize("Sample Rate:")),
                       _speedSpinner,
                       new Label(""),
                       new Label(Localizer.Localize("Trim Tail (ticks):")),
                       _transposeSpinner,
                       _suppressWarnings = new CheckBox(Localizer.Localize("Suppress Preview Warnings")){ ColumnSpan=2, Checked = project1.GetIgnoreGlobalTranspose() },
                   }
                },

                new TitleLabel(Localizer.Localize("Content")),
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 8,
                    MinHeight = 80,
                    InitSubViews=new View[]
                    {
                        _midiPoints = new ListView<MidiRouteSettings>
                        {
                            Width=-1,
                            Height=-1,
                            LoadColumns = new[]{ new ListViewColumn(Localizer.Localize("MIDI Point"), 120, 0, Gravity.Left), new ListViewColumn(Localizer.Localize("Port Name"), 120, 1, Gravity.Left), new ListViewColumn(Localizer.Localize("Performance"), 120, 2, Gravity.Left) },
                            FormatItem = MidiPointRow,
                            LoadItems = project1.midiPortAssignments == null ? null : Serializer.Clone<List<MidiRouteSettings>>(project1.midiPortAssignments),
                            DoubleClick = _butSetup_Click,
                            ProvideContextMenu = ProvideSongListContextMenu,
                        },
                        _wavePoints = new ListView<ChannelRoute>
                        {
                            Width=-1,
                            Height=-1,
                            LoadColumns = new[]{ new ListViewColumn(Localizer.Localize("Output"), 120, 0, Gravity.Left), new ListViewColumn(Localizer.Localize("Port Name"), 120, 1, Gravity.Left), new ListViewColumn(Localizer.Localize("Port Channel"), 120, 2, Gravity.Left) },
                            FormatItem = WavePointRow,
                            LoadItems = project1.audioPortAssignments == null ? null : Serializer.Clone<List<ChannelRoute>>(project1.audioPortAssignments),
                            DoubleClick = _butSetup_Click
                        },

                        new LinearLayout(Orientation.Vertical)
                        {
                            Width=-2,
                            Height=-2,
                            Spacing=5,

                            InitSubViews = new View[]
                            {
                                _butAdd = new Button(Localizer.Localize("Add..."))
                                {
                                    Click = () =>
                                    {
                                        // Adding needs an open source, because the editor dialogs
                                        // are built on it; UpdateUI also disables this button
                                        // while _port is null.
                                        if (_port == null)
                                            return;

                                        // An audio stream source gets a new wave route and any
                                        // other source a MIDI route; the route is added and
                                        // selected only if its editor returns true.
                                        if (_port is AudioStreamHost)
                                        {
                                            var newCP = new ChannelRoute();
                                            if (EditWavePoint(newCP))
                                            {
                                                _wavePoints.Items.Add(newCP);
                                                _wavePoints.SelectedItem = newCP;
                                            }
                                        }
                                        else
                                        {
                                            var newCP = new MidiRouteSettings();
                                            if (EditMidiPoint(newCP))
                                            {
                                                _midiPoints.Items.Add(newCP);
                                                _midiPoints.SelectedItem = newCP;
                                            }
                                        }
                                    }
                                },
                                _butSetup = new Button(Localizer.Localize("Edit..."))
                                {
                                    Click = _butSetup_Click,
                                },
                                _butRemove= new Button(Localizer.Localize("Remove"))
                                {
                                    Click = _butRemove_Click
                                },
                                new LinearLayout(Orientation.Horizontal)
                                {
                                    Height=-2,
                                    Spacing=5,
                                    InitSubViews=new View[]
                                    {
                                        _butMoveUp = new Button(null)
                                        {
                                            SpecialButton = SpecialButton.UpArrow,
                                            Width=-1,
                                            Click = _butUp_Click,
                                        },
                                        _butMoveDown = new Button(null)
                                        {
                                            SpecialButton = SpecialButton.DownArrow,
                                            Width=-1,
                                            Click = _butDown_Click,
                                        }
                                    }
                                },
                            }
                        }
                    }
                },

                lay = new OKCancelButtons(Orientation.Horizontal),
            }
        };

        // Adds a fourth button to the OK/Cancel row that opens a fixed web address through
        // Platform.OpenURL.
        lay.SubViews.Add(new Button(Localizer.Localize("Open Website"))
        {
            Click = () => Platform.OpenURL("https://www.music-host.example")
        });

        // Runs once at construction so the source for the stored path is opened, and the list
        // visibility and button states are set before the dialog is shown.
        HandleChanged();
    }

    /// <summary>
    /// Context menu for the MIDI route list; with no selected row it returns null and offers no
    /// menu.
    /// </summary>
    private Menu? ProvideSongListContextMenu()
    {
        if (_midiPoints.SelectedItem == null)
            return null;

        Menu menu = new Menu()
        {
            InitItems = new[]
            {
                new MenuItem(Localizer.Localize("View Events"))
                {
                    Clicked = EventsClicked,
                }
            }
        };
        return menu;
    }

    /// <summary>
    /// Shows the event summary of the source track behind the selected MIDI route.
    /// </summary>
    private void EventsClicked(MenuItem menuItem)
    {
        if (_midiPoints.SelectedItem != null)
        {
            FileDevice? _streamerDevice = _port as FileDevice;
            if (_streamerDevice != null)
            {
                // SourceTrack is a zero-based index into the open file's tracks; it is checked
                // against the track count before use.
                var index = _midiPoints.SelectedItem.SourceTrack;
                if (index >= 0 && index < _streamerDevice.GetTracks().Count)
                {
                    MessageBox.Information(_streamerDevice.GetTracks()[index].GetEventSummary());
                    return;
                }
            }
        }

        // Reached when nothing is selected, when the open source is not a FileDevice, or when the
        // track index is out of range.
        MessageBox.Information(Localizer.Localize("Not available"));
    }

    /// <summary>
    /// Shared by the Edit button and by double-clicks on both lists; it edits the selected route of
    /// whichever list matches the open source.
    /// </summary>
    private void _butSetup_Click()
    {
        if (_port == null)
            return;

        if (_port is AudioStreamHost)
        {
            var cp = _wavePoints.SelectedItem;
            if (cp != null)
            {
                // The row is redrawn only when the editor reports that the edit was accepted.
                if (EditWavePoint(cp))
                    _wavePoints.UpdateItem(cp);
            }
        }
        else
        {
            var cp = _midiPoints.SelectedItem;
            if (cp != null)
            {
                if (EditMidiPoint(cp))
                    _midiPoints.UpdateItem(cp);
            }
        }

    }

    /// <summary>
    /// Removes every selected route from the list that matches the open source.
    /// </summary>
    private void _butRemove_Click()
    {
        if (_port == null)
            return;

        if (_port is AudioStreamHost)
        {
            // The selection is copied first so that removing items does not change the collection
            // being enumerated.
            var cp = _wavePoints.SelectedItems.ToList();
            foreach (var i in cp)
                _wavePoints.Items.Remove(i);
        }
        else
        {
            var cp = _midiPoints.SelectedItems.ToList();
            foreach (var i in cp)
                _midiPoints.Items.Remove(i);
        }
    }

    /// <summary>
    /// Shifts the selected rows by delta, where -1 moves them up and 1 moves them down. The MIDI
    /// list is moved only when the source is a FileDevice; for any other source type nothing moves.
    /// </summary>
    private void Move(int delta)
    {
        if (_port is AudioStreamHost)
            _wavePoints.Items.MoveBy(_wavePoints.SelectedIndices, delta);
        if (_port is FileDevice)
            _midiPoints.Items.MoveBy(_midiPoints.SelectedIndices, delta);
    }

    private void _butDown_Click()
    {
        Move(1);
    }

    private void _butUp_Click()
    {
        Move(-1);
    }

    /// <summary>
    /// Supplies the cell text for a MIDI route row by column index.
    /// </summary>
    private string MidiPointRow(MidiRouteSettings row, int column)
    {
        switch (column)
        {
            case 0:
                // The track number is shown one-based, with the track name added when one is
                // known. For example, SourceTrack 2 named "Piano" gives "MIDI Point 3 (Piano)",
                // and gives "MIDI Point 3" when the name is empty or no names are loaded.
                if (_programNames == null || row.SourceTrack < 0 || row.SourceTrack >= _programNames.Count || string.IsNullOrEmpty(_programNames[row.SourceTrack]))
                    return string.Format(Localizer.Localize("MIDI Point {0}"), row.SourceTrack + 1);
                else
                    return string.Format(Localizer.Localize("MIDI Point {0} ({1})"), row.SourceTrack + 1, _programNames[row.SourceTrack]);

            case 1:
                return row.PortName;

            case 2:
                // The count of filter items is shown as "(unused)" when it is zero, "1 song" when
                // it is one and "3 songs" when it is three.
                if (row.GetMidiFilter().GetItems().Count == 0)
                    return "(unused)";
                else
                    return string.Format(Localizer.Localize("{0} song{1}"), row.GetMidiFilter().GetItems().Count, row.GetMidiFilter().GetItems().Count == 1 ? string.Empty : "s");
        }
        return null;
    }

    /// <summary>
    /// Supplies the cell text for a wave route row; the channel is shown one-based, so
    /// SourceChannel 0 reads "Output 1".
    /// </summary>
    private string WavePointRow(ChannelRoute row, int column)
    {
        switch (column)
        {
            case 0:
                return string.Format("Output {0}", row.SourceChannel + 1);

            case 1:
                return row.PortName;

            case 2:
                return row.PortChannel;
        }
        return null;
    }

    /// <summary>
    /// Every check runs before anything is written, so a ValidationError or
    /// OperationCanceledException leaves _project untouched.
    /// </summary>
    public override void ApplyChanges()
    {
        // A name made only of whitespace counts as empty.
        if (string.IsNullOrWhiteSpace(_textName.Text))
            throw new ValidationError(Localizer.Localize("Enter a name for the concert setup"), _textName);

        // Validate the file type
        var documentType = MediaPlayerRack.GetFileKind(_textFilePath.Text);
        // The kind is recomputed from the current text here instead of using _portType.
        if (documentType == SourceKind.Unknown)
            throw new ValidationError(string.Format(Localizer.Localize("The file '{0}' is not an understood file type"), _textFilePath.Text));

        // No source could be opened for this path, so the user must confirm with Yes before
        // continuing; No cancels the whole apply.
        if (_port == null)
        {
            if (!MessageBox.PromptYesNo(string.Format(Localizer.Localize("The file at '{0}' does exist, did you really mean to create a new concert setup at that location?"), _textFilePath.Text)))
                throw new OperationCanceledException();
        }

        // Make sure an output points have been setup
        if ((_portType == SourceKind.Wave && _wavePoints.Items.Count == 0) || (_portType == SourceKind.Midi && _midiPoints.Items.Count == 0))
        {
            // Asks for confirmation only when the list for the current kind is empty; a path of
            // any other kind skips this check.
            if (!MessageBox.PromptYesNo(Localizer.Localize("No output points have been setup. Do you want to continue anyway?")))
                throw new OperationCanceledException();
        }

        // Read stuff from UI
        int? commandTimeout = null;
        // A blank timeout is allowed, and saved as null, unless the file is a wave file.
        if (!string.IsNullOrWhiteSpace(_textCommandTimeout.Text))
        {
            int val;
            // The timeout must parse as an integer from 30 to 300 inclusive, so "29" and "abc"
            // fail while "300" passes.
            if (!int.TryParse(_textCommandTimeout.Text, out val) || val < 30 || val > 300)
                throw new ValidationError(Localizer.Localize("The command timeout must be a number between 30 and 300 (ms)"), _textCommandTimeout);
            commandTimeout = val;
        }
        else if (documentType == SourceKind.Wave)
        {
            throw new ValidationError(Localizer.Localize("Please enter a value for the command timeout"), _textCommandTimeout);
        }

        // The retry delay follows the same blank rule as the timeout; a value that is present must
        // pass TimeSignature2.TryParse.
        TimeSignature2? commandRetryDelay = null;
        if (!string.IsNullOrWhiteSpace(_textCommandRetryDelay.Text))
        {
            TimeSignature2 val;
            if (!TimeSignature2.TryParse(_textCommandRetryDelay.Text, out val))
                throw new ValidationError(Localizer.Localize("The retry delay must be a number between 0 and 32000 (ms)"), _textCommandRetryDelay);

            commandRetryDelay = val;
        }
        else if (documentType == SourceKind.Wave)
        {
            // A wave file requires a retry delay, just as it requires a timeout.
            throw new ValidationError(Localizer.Localize("Please enter a value for the command retry delay"), _textCommandRetryDelay);
        }

        // Save the settings
        _project.SetTrackName(_textName.Text);
        // From here on _project is written with the values checked above.
        _project.SetFilePath(_textFilePath.Text);
        _project.SetTempo(commandTimeout);
        _project.SetTimeSignature(commandRetryDelay);
        _project.SetSpeed((float)_speedSpinner.GetValue());
        _project.SetGain((float)_gainSpinner.GetValue());
        _project.SetTranspose(_transposeSpinner.GetIntValue());
        _project.SetIgnoreGlobalTranspose(_suppressWarnings.Checked);
        // Exactly one route list is kept: wave saves its list and clears the MIDI one, MIDI does
        // the reverse, and any other kind leaves both stored lists unchanged.
        if (_portType == SourceKind.Wave)
        {
            _project.audioPortAssignments = _wavePoints.Items.ToList();
            _project.midiPortAssignments = null;
        }
        if (_portType == SourceKind.Midi)
        {
            _project.audioPortAssignments = null;
            _project.midiPortAssignments = _midiPoints.Items.ToList();
        }
    }

    /// <summary>
    /// Opens the wave route editor on the open source cast to AudioStreamHost; callers only reach
    /// this after checking that type. The DoModal result decides whether the route is added or its
    /// row refreshed.
    /// </summary>
    private bool EditWavePoint(ChannelRoute cp)
    {
        var dlg = new ChannelSettingsDialog2(am_app, (AudioStreamHost)_port, cp);
        return dlg.DoModal();
    }

    /// <summary>
    /// Opens the MIDI route editor on the open source cast to FileDevice and returns whether the
    /// editor was accepted.
    /// </summary>
    private bool EditMidiPoint(MidiRouteSettings cp)
    {
        var dlg = new SoundFontSelectDialog(am_app, (FileDevice)_port, cp);
        return dlg.DoModal();
    }

    /// <summary>
    /// Releases the open source once the dialog is gone; clearing the field keeps a later dispose
    /// from running twice on it.
    /// </summary>
    protected override void OnDidDisappear()
    {
        base.OnDidDisappear();

        if (_port != null)
        {
            _port.Dispose();
            _port = null;
        }
    }

    /// <summary>
    /// Brings the lists, placeholders and buttons into line with _portType and _port.
    /// </summary>
    private void UpdateUI()
    {
        // Sort out visibility of wave/midi output points
        if (_portType == SourceKind.Midi)
        {
            // For MIDI files the timeout and retry delay fields may stay blank, and the
            // placeholders say so.
            _textCommandTimeout.Placeholder = Localizer.Localize("(not needed for Midi files)");
            _textCommandRetryDelay.Placeholder = Localizer.Localize("(not needed for Midi files)");
            _wavePoints.Gone = true;
            _midiPoints.Gone = false;
            // Redraws every MIDI row because _programNames may have changed, and column 0 reads
            // from it.
            _midiPoints.UpdateAllItems();
        }
        else if (_portType == SourceKind.Wave)
        {
            _textCommandTimeout.Placeholder = Localizer.Localize("Command timeout");
            _textCommandRetryDelay.Placeholder = Localizer.Localize("Command retry delay");
            _wavePoints.Gone = false;
            _midiPoints.Gone = true;
            // For wave files both fields are required by ApplyChanges, and the placeholders name
            // them. For any other kind the list visibility stays as it was.
            _wavePoints.UpdateAllItems();
        }

        // All five list buttons depend on an open source, since adding, editing, removing and
        // moving all go through _port.
        _butAdd.Enabled = _port != null;
        _butSetup.Enabled = _port != null;
        _butRemove.Enabled = _port != null;
        _butMoveUp.Enabled = _port != null;
        _butMoveDown.Enabled = _port != null;
    }

    /// <summary>
    /// Reacts to any change of the file path by reclassifying it and reopening the source.
    /// </summary>
    private void HandleChanged()
    {
        // The kind is taken from the path text alone, before any attempt to open the file.
        _portType = MediaPlayerRack.GetFileKind(_textFilePath.Text);

        // The previous source is disposed before a new one is opened, so only one is held at a
        // time.
        if (_port != null)
        {
            _port.Dispose();
            _port = null;
        }

        // Cleared first so that stale names from a previous file never label rows when the new
        // file fails to open or is not MIDI.
        _programNames = null;

        // On any exception the UI is still refreshed, and the seek at the end is skipped.
        try
        {
            _port = MediaPlayerRack.OpenSource(_textFilePath.Text);
            if (_portType == SourceKind.Midi)
            {
                // One entry per track, in track order, matching the SourceTrack indexes used by
                // MidiPointRow.
                _programNames = ((FileDevice)_port).GetTracks().Select(x => x.GetName()).ToList();
            }
        }
        catch
        {
            UpdateUI();
            return;
        }

        UpdateUI();

        // Positions the opened source's link at its full length.
        var dur = _port.GetLink().GetLength();
        _port.GetLink().SeekTo(dur);
    }
}

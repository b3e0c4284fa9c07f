/*
 * Keyboard-driven command line that collects typed digits and symbols, then runs a chosen command
 * to load songs, states or presets, change settings, or send MIDI messages through a sender found
 * on the audio engine. HandleKey dispatches each key by the current mode: Passive waits for a
 * digit to start, Active edits the value and runs commands, and Captive collects free text for a
 * callback installed by BeginTextInput. SetMode, SetInput and the value setters notify the
 * TimeVariableProvider so the variables registered in the constructor are read again. RunCommand
 * ends in Passive with an empty value whether the command succeeds or throws, and logs any
 * exception message as an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;

/// <summary>
/// A GUI for sending quick controller messages for troubleshooting and testing
/// </summary>
public sealed partial class QuickController
{
    /// <summary>
    /// Value put into the input on entry to Active mode when it is empty; the first digit typed
    /// replaces it instead of being appended.
    /// </summary>
    static readonly string defaultActiveValue = StringTable2.Get(-1952078696);
    /// <summary>
    /// Passed to the captive callback when Escape, Ctrl or Alt cancels text entry.
    /// </summary>
    static readonly string CANCEL_REASON = StringTable2.Get(-1952167919);

    TimeVariableProvider _resolver;
    MidiSender _connector;
    Command _lastCommand;
    /// <summary>
    /// Optional check for AssignValue; when set and it returns false for the input, an error is
    /// logged. When null, AssignValue only raises OnCommandExecuted.
    /// </summary>
    public Func<string, bool> ValueValidator;
    /// <summary>
    /// Last on/off state per MIDI channel and CC for ToggleCCSwitch, keyed by channel &lt;&lt; 16 |
    /// cc; a missing key counts as off.
    /// </summary>
    Dictionary<int, bool> _switches = new Dictionary<int, bool>();
    event Action OnStateChanged;
    event Action OnCommandExecuted;
    bool _enabled;
    /// <summary>
    /// Current mode; change it only through SetMode so that the entry steps for each mode and
    /// OnStateChanged run.
    /// </summary>
    QuickControllerAction _state;
    string _currentValuePlaceholderText = string.Empty;
    string _currentValue = string.Empty;
    event Action OnMidiChannelChanged;
    /// <summary>
    /// Zero-based MIDI channel, 0 to 15 when set by the SetMidiChannel command; shown and entered
    /// one-based.
    /// </summary>
    int _channel;
    int _ccNumber;
    int _noteVelocity = 127;
    /// <summary>
    /// Callback for Captive text entry: it receives each new input value, then null when the mode
    /// goes Passive, after which it is cleared.
    /// </summary>
    Action<string> OnCaptiveEnded;
    /// <summary>
    /// Built on first use and shared by all instances; see GetCommandBindings.
    /// </summary>
    static KeyBinding[] _commands;

    public QuickController(TimeVariableProvider resolver)
    {
        _resolver = resolver;
        // Each variable is a lambda read on demand, and the Notify calls in the setters tell the
        // resolver when to read it again. The placeholder reads as empty whenever there is input
        // text, so the text and the placeholder never both show.
        resolver.SetVariable("quickController.text", () => GetInput());
        resolver.SetVariable("quickController.placeholder", () => !string.IsNullOrEmpty(_currentValue) ? string.Empty : GetPlaceholder());
        resolver.SetVariable("quickController.midiChannel", () => (GetMidiChannel() + 1).ToString());
        resolver.SetVariable("quickController.ccNumber", () => GetCcNumber().ToString());
        resolver.SetVariable("quickController.noteVelocity", () => GetNoteVelocity().ToString());

        // Defaults for the three configurable keys that run commands in Active mode.
        EnterKeyCommand = Command.AssignValue;
        SpaceKeyCommand = Command.LoadSong;
        TabKeyCommand = Command.RepeatLastCommand;
        ShowMenu = true;

        var midiService = HostController.GetInstance().GetAudioEngine();
        // _connector is assigned only in this handler: a named MIDI sender while the engine runs,
        // otherwise null, which makes SendMidiMessage throw.
        midiService.AddPortsChangedHandler(() =>
        {
            if (midiService.IsRunning())
            {
                _connector = midiService.FindMidiSender(Localizer.Localize(StringTable2.Get(-1952078528)));
                return;
            }
            _connector = null;
        });
    }

    /// <summary>
    /// Entry point for key events. Returns false without the QuickController edition and for
    /// key-up; otherwise the handler for the current mode sets handled and the result.
    /// </summary>
    public bool HandleKey(GuiKit.Key key, out bool handled)
    {
        handled = false;
        if (!AppInfo.HasEdition(FeatureFlag.QuickController))
            return false;

        // Ignore key up
        if (key.EventKind == GuiKit.KeyEventKind.Up)
            return false;

        switch (_state)
        {
            case QuickControllerAction.Active:
                return HandleEditKey(key, ref handled);

            case QuickControllerAction.Passive:
                return HandleValueKey(key, ref handled);

            case QuickControllerAction.Captive:
                return HandleSearchKey(key, ref handled);
        }

        return false;
    }

    /// <summary>
    /// Active mode: Down events handle control keys and Press events handle characters. Escape, and
    /// Backspace on a one-character value, return to Passive, which clears the value. Enter, Space
    /// and Tab run the configured commands.
    /// </summary>
    public bool HandleEditKey(GuiKit.Key key, ref bool handled)
    {
        if (key.EventKind == GuiKit.KeyEventKind.Down)
        {
            handled = true;

            switch (key.KeyCode)
            {
                // Back to passive mode
                case GuiKit.Keys.VK_ESCAPE:
                    {
                        SetMode(QuickControllerAction.Passive);
                        return true;
                    }

                // Backspace
                case GuiKit.Keys.VK_BACK:
                    {
                        // The length must exceed 1 so that deleting the last character leaves the
                        // mode instead of showing an empty value.
                        if (GetInput().Length > 1)
                            SetInput(GetInput().Substring(0, GetInput().Length - 1));
                        else
                            SetMode(QuickControllerAction.Passive);
                        return true;
                    }

                // Enter to execute
                case GuiKit.Keys.VK_RETURN:
                    {
                        RunCommand(EnterKeyCommand);
                        return true;
                    }

                // Space
                case GuiKit.Keys.VK_SPACE:
                    {
                        RunCommand(SpaceKeyCommand);
                        return true;
                    }

                // Tab
                case GuiKit.Keys.VK_TAB:
                    {
                        RunCommand(TabKeyCommand);
                        return true;
                    }
            }
        }

        // Characters are uppercased, so 's' and 'S' both match the LoadSong binding.
        if (key.EventKind == GuiKit.KeyEventKind.Press)
        {
            if (!string.IsNullOrEmpty(key.Characters))
            {
                char c = char.ToUpperInvariant(key.Characters[0]);

                // Ignore alt key combinations
                if (GuiKit.Keyboard.IsKeyPressed(GuiKit.Keys.VK_MENU) || GuiKit.Keyboard.IsKeyPressed(GuiKit.Keys.VK_CONTROL))
                    return false;

                // Shortcuts...
                if (c >= '0' && c <= '9')
                {
                    // The default value is replaced, not extended: the default followed by '4'
                    // gives "4", while '4' after "12" gives "124".
                    if (GetInput() == defaultActiveValue)
                        SetInput(c.ToString());
                    else
                        SetInput(GetInput() + c.ToString());
                    return true;
                }
                // These separators are always appended, without the default-value check that
                // digits get.
                if (c == '.' || c == '-' || c == '/')
                {
                    SetInput(GetInput() + c);
                    return true;
                }

                // Any other letter runs the command bound to it in the filtered binding table.
                var commander = GetCommandBindings().FirstOrDefault(x => x.key == c);
                if (commander != null)
                {
                    RunCommand(commander.command);
                    return true;
                }
            }

            // An unmatched character is reported as not handled, but the method still returns
            // true.
            handled = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Passive mode: a digit, '-' or '.' starts Active mode with that character as the value.
    /// Nothing happens while the focused control has a focus presence, so typing into other fields
    /// is left alone.
    /// </summary>
    public bool HandleValueKey(GuiKit.Key key, ref bool handled)
    {
        if (!string.IsNullOrEmpty(key.Characters))
        {
            // Ignore alt key combinations
            if (GuiKit.Keyboard.IsKeyPressed(GuiKit.Keys.VK_MENU) || GuiKit.Keyboard.IsKeyPressed(GuiKit.Keys.VK_CONTROL))
                return false;

            // Shortcuts...
            char c = char.ToUpperInvariant(key.Characters[0]);
            if (c >= '0' && c <= '9' || c == '-' || c == '.')
            {
                if (AppHost.Shell.GetInstance().GetFocusedControl().FocusPresence != GuiKit.Presence.None)
                    return false;

                // The input is set before the mode switch, so SetMode(Active) finds it non-empty
                // and does not insert the default value.
                if (GetInput() == defaultActiveValue)
                    SetInput(c.ToString());
                else
                    SetInput(GetInput() + c);
                SetMode(QuickControllerAction.Active);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Captive mode collects free text; each SetInput call also passes the new text to
    /// OnCaptiveEnded.
    /// </summary>
    public bool HandleSearchKey(GuiKit.Key key, ref bool handled)
    {
        if (key.EventKind == GuiKit.KeyEventKind.Down)
        {
            handled = true;
            switch (key.KeyCode)
            {
                case GuiKit.Keys.VK_CONTROL:
                case GuiKit.Keys.VK_MENU:
                case GuiKit.Keys.VK_ESCAPE:
                    {
                        // Copied first because SetMode(Passive) calls OnCaptiveEnded with null and
                        // then clears it. The copy then receives CANCEL_REASON, so a cancel
                        // delivers null followed by CANCEL_REASON.
                        var ended = OnCaptiveEnded;
                        SetMode(QuickControllerAction.Passive);
                        ended?.Invoke(CANCEL_REASON);
                        return true;
                    }

                case GuiKit.Keys.VK_BACK:
                    {
                        // Unlike Active mode, Backspace leaves Captive only once the text is
                        // already empty.
                        if (GetInput().Length > 0)
                            SetInput(GetInput().Substring(0, GetInput().Length - 1));
                        else
                            SetMode(QuickControllerAction.Passive);
                        return true;
                    }

                // Returns false with handled left true, and the captive text stays as it is.
                case GuiKit.Keys.VK_RETURN:
                    {
                        return false;
                    }
            }
            handled = false;
            return true;
        }
        else if (key.EventKind == GuiKit.KeyEventKind.Press)
        {
            if (!string.IsNullOrEmpty(key.Characters))
            {
                // Ignore alt key combinations
                if (GuiKit.Keyboard.IsKeyPressed(GuiKit.Keys.VK_MENU) || GuiKit.Keyboard.IsKeyPressed(GuiKit.Keys.VK_CONTROL))
                    return false;

                // The whole Characters string is appended, not just its first character, and it is
                // not uppercased.
                SetInput(GetInput() + key.Characters);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads the current input as an int within min..max; every numeric command goes through here.
    /// </summary>
    public int PromptInt(int? min, int? max)
    {
        return IntRangeParser.ParseIntInRange(GetInput(), min, max);
    }

    /// <summary>
    /// Runs a command from a key or a binding. On both paths the mode goes Passive and the value is
    /// emptied. An exception, such as from SendMidiMessage with no port or from an invalid time
    /// signature, is logged as an error.
    /// </summary>
    public void RunCommand(Command cmd)
    {
        try
        {
            DoCommand(cmd);
            SetMode(QuickControllerAction.Passive);
            SetInput(string.Empty);
        }
        catch (Exception x)
        {
            SetMode(QuickControllerAction.Passive);
            SetInput(string.Empty);
            ShowError(x.Message);
        }
    }

    void ShowError(string message)
    {
        HostController.GetInstance().GetAudioEngine().RaiseLog(message, LogLevel.Error);
    }

    void ShowNotice(string message)
    {
        HostController.GetInstance().GetAudioEngine().RaiseLog(message, LogLevel.Notice);
    }

    /// <summary>
    /// Returns the current value for the three settings the command line can set, or an empty
    /// string for any other command.
    /// </summary>
    public string GetCommandDisplay(Command cmd)
    {
        switch (cmd)
        {
            // Values that might be assigned from the command line
            case Command.SetCCNumber:
                return GetCcNumber().ToString();
            case Command.SetMidiChannel:
                return (GetMidiChannel() + 1).ToString();
            case Command.SetNoteVelocity:
                return GetNoteVelocity().ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs one command against the current input. RepeatLastCommand replays _lastCommand without
    /// overwriting it, so repeating twice replays the same command. Before any command has run,
    /// _lastCommand is None, so only OnCommandExecuted fires.
    /// </summary>
    private void DoCommand(Command cmd)
    {
        if (cmd == Command.RepeatLastCommand)
        {
            cmd = _lastCommand;
        }
        else
        {
            _lastCommand = cmd;
        }

        switch (cmd)
        {
            case Command.AssignValue:
            {
                if (ValueValidator != null && !ValueValidator(GetInput()))
                    ShowError(ExeResources.CmdLineErrorHandler);
                break;
            }

            case Command.LoadSong:
            {
                // Find the song
                int index = ProgramNumberConverter.ParseProgramNumber(GetInput());
                // A negative index ends the command silently, with no log entry and no
                // OnCommandExecuted.
                if (index < 0)
                    return;

                // Load the song
                var ls = HostController.GetInstance().GetCurrentSetList();
                if (ls != null)
                {
                    // The first song whose banked program number equals the parsed index is
                    // loaded.
                    var song = ls.GetPlaylistItems().FirstOrDefault(x => x.GetBankedProgramNumber() == index);
                    if (song != null)
                    {
                        ls.RequestSetCurrent(ItemActionKind.User, song, false, "Quick Controller");
                        ShowNotice(string.Format(ExeResources.SongLoaded, ProgramNumberConverter.FormatProgramNumber(index), song.GetSongName()));
                        return;
                    }
                }

                // Reached when there is no set list or no song matches.
                ShowError(string.Format(ExeResources.SongNotFound, ProgramNumberConverter.FormatProgramNumber(index)));
                break;
            }

            case Command.LoadState:
            {
                // Find the state
                int index = ProgramNumberConverter.ParseProgramNumber(GetInput());
                if (index < 0)
                    return;

                // Load it
                var currentSong = HostController.GetInstance().GetCurrentSong();
                if (currentSong != null)
                {
                    var state = currentSong.GetStates().FirstOrDefault(x => x.GetBankedProgramNumber() == index);
                    if (state != null)
                    {
                        currentSong.ActivateState(state, false, true);
                        ShowNotice(string.Format(ExeResources.SongLoaded, ProgramNumberConverter.FormatProgramNumber(index), state.GetName()));
                        return;
                    }
                }

                ShowError(string.Format(ExeResources.StateNotFound, ProgramNumberConverter.FormatProgramNumber(index)));
                break;
            }

            case Command.LoadPreset:
            {
                // Load a preset
                int preset = PromptInt(1, null) - 1;
                var pl = HostController.GetInstance().SelectedItemProvider() as IPerformanceControl;
                if (pl == null)
                {
                    ShowError(ExeResources.CmdLineErrorHandler);
                    return;
                }

                if (preset < 0 || preset >= pl.Presets())
                {
                    ShowError(ExeResources.PresetNotFound);
                    return;
                }

                pl.LoadPreset(preset);
                ShowNotice(string.Format(ExeResources.PresetLoaded, preset + ProgramNumberConverter.ProgramNumberOffset, pl.GetPreset(preset)));
                break;
            }

            case Command.InvokeCustomTriggers:
            {
                var index = PromptInt(0, 2097151);
                HostController.GetInstance().NotifyDocuments(BindingProvider.ItemName, 2, index);
                ShowNotice(string.Format(ExeResources.TriggerInvoked, index));
                break;
            }

            case Command.SetMidiChannel:
            {
                // The channel is entered as 1 to 16 and stored as 0 to 15: "10" stores 9, and the
                // notice shows 10 again.
                SetMidiChannel2(PromptInt(1, 16) - 1);
                ShowNotice(string.Format(ExeResources.MidiChannelSet, GetMidiChannel() + 1));
                break;
            }

            case Command.SendProgramChange:
            {
                // The three bytes of the parsed value go to bank MSB (CC 0), bank LSB (CC 32) and
                // program, and a byte of exactly 0x80 skips its message. For example, 0x808005
                // sends only program change 5, while 0x010205 sends CC 0 = 1, CC 32 = 2 and then
                // program 5.
                var bank = PositionCodec.ParsePosition(GetInput());
                uint now = AudioEngine.SystemTimeMS();

                if ((bank & 0xFF0000) != 0x800000)
                {
                    SendMidiMessage(MidiMessage.CreateControlChange(GetMidiChannel(), 0x00, (bank >> 16) & 0x7F, now));
                    // Each message sent advances the timestamp by 20 ms, so bank select is stamped
                    // ahead of the program change.
                    now += 20;
                }

                if ((bank & 0x00FF00) != 0x008000)
                {
                    SendMidiMessage(MidiMessage.CreateControlChange(GetMidiChannel(), 0x20, (bank >> 8) & 0x7F, now));
                    now += 20;
                }

                if ((bank & 0x0000FF) != 0x000080)
                {
                    SendMidiMessage(MidiMessage.CreateProgramChange(GetMidiChannel(), (bank & 0x7F), now));
                }

                ShowNotice(string.Format(ExeResources.ProgramChangeSent, PositionCodec.FormatPosition(bank, true)));
                break;
            }

            case Command.SendCCButton:
            {
                int cc = PromptInt(0, 127);
                uint now = AudioEngine.SystemTimeMS();
                // A momentary press: the CC is sent with value 127, then with 0 stamped 20 ms
                // later.
                SendMidiMessage(MidiMessage.CreateControlChange(GetMidiChannel(), cc, 127, now));
                now += 20;
                SendMidiMessage(MidiMessage.CreateControlChange(GetMidiChannel(), cc, 0, now));
                ShowNotice(string.Format(ExeResources.CCButtonSent, cc));
                break;
            }

            case Command.ToggleCCSwitch:
            {
                int cc = PromptInt(0, 127);
                // The key combines channel and CC, so channel 2 with CC 64 gives 0x20040. A
                // missing entry reads as false, so the first toggle sends 127.
                int key = (GetMidiChannel() << 16) | cc;
                bool value;
                _switches.TryGetValue(key, out value);
                value = !value;
                _switches[key] = value;
                SendMidiMessage(MidiMessage.CreateControlChange(GetMidiChannel(), cc, value ? 127 : 0, 0));
                ShowNotice(string.Format(ExeResources.CCSwitchSent, cc, value ? ExeResources.CCSwitchOn : ExeResources.CCSwitchOff));
                break;
            }

            case Command.SetCCNumber:
            {
                SetCcNumber(PromptInt(0, 127));
                ShowNotice(string.Format(ExeResources.CCNumberSet, GetCcNumber()));
                break;
            }

            case Command.SendCCValue:
            {
                int value = PromptInt(0, 127);
                // Uses the CC number stored by SetCCNumber, not a number typed with this command.
                SendMidiMessage(MidiMessage.CreateControlChange(GetMidiChannel(), GetCcNumber(), value, 0));
                ShowNotice(string.Format(ExeResources.CCValueSent, value, GetCcNumber()));
                break;
            }

            case Command.SetNoteVelocity:
            {
                SetNoteVelocity2(PromptInt(1, 127));
                ShowNotice(string.Format(ExeResources.NoteVelocitySet, GetNoteVelocity()));
                break;
            }

            case Command.SendNoteOn:
            {
                int note = PromptInt(0, 127);
                // Velocity comes from the stored note velocity, which is 127 until SetNoteVelocity
                // changes it.
                SendMidiMessage(MidiMessage.CreateNoteOn(GetMidiChannel(), note, GetNoteVelocity(), 0));
                ShowNotice(string.Format(ExeResources.NoteSent, NoteNameFormatter.NoteNumberToName(note), GetNoteVelocity()));
                break;
            }

            case Command.SendNoteOff:
            {
                int note = PromptInt(0, 127);
                SendMidiMessage(MidiMessage.CreateNoteOff(GetMidiChannel(), note, 0));
                ShowNotice(string.Format(ExeResources.NoteOffSent, NoteNameFormatter.NoteNumberToName(note)));
                break;
            }

            case Command.SendPitchBend:
            {
                // Accepts the full 14-bit range; 16383 fits in a short, so the cast keeps the
                // value.
                int value = PromptInt(0, 16383);
                SendMidiMessage(MidiMessage.CreatePitchBendMessage(GetMidiChannel(), (short)value, 0));
                ShowNotice(string.Format(ExeResources.PitchBendSent, value));
                break;
            }

            case Command.SendChannelPressure:
            {
                int value = PromptInt(0, 127);
                SendMidiMessage(MidiMessage.CreateChannelPressure(GetMidiChannel(), value, 0));
                ShowNotice(string.Format(ExeResources.ChannelPressureSent, value));
                break;
            }

            case Command.SendSongSelect:
            {
                int value = PromptInt(0, 127);
                SendMidiMessage(MidiMessage.CreateSongSelect(value, 0));
                ShowNotice(string.Format(ExeResources.SongSelectSent, value));
                break;
            }

            case Command.SetTempo:
            {
                var m = HostController.GetInstance().GetCurrentSong();
                if (m != null)
                {
                    // Accepts 30 to 300; with no current song, nothing happens.
                    m.Metronome.Tempo = PromptInt(30, 300);
                }
                break;
            }

            case Command.SetTimeSignature:
            {
                var m = HostController.GetInstance().GetCurrentSong();
                if (m != null)
                {
                    var ts = TimeSignature2.ParseJson(GetInput());
                    if (!ts.IsValid())
                    {
                        // Thrown on to RunCommand, which logs the message.
                        throw new FormatException(ExeResources.InvalidTimeSignature);
                    }
                    m.Metronome.TimeSignature = ts;
                }
                break;
            }
        }

        // Raised only after a case ends with break; the early returns above skip it.
        OnCommandExecuted?.Invoke();
    }

    public void AddStateChanged(Action handler)
    {
        OnStateChanged += handler;
    }

    public void RemoveStateChanged(Action handler)
    {
        OnStateChanged -= handler;
    }

    public void AddCommandExecuted(Action handler)
    {
        OnCommandExecuted += handler;
    }

    public void RemoveCommandExecuted(Action handler)
    {
        OnCommandExecuted -= handler;
    }

    /// <summary>
    /// Sends at once through the sender set by the ports-changed handler. It throws when no sender
    /// is connected, and RunCommand turns that into an error log.
    /// </summary>
    void SendMidiMessage(MidiMessage message)
    {
        if (_connector == null)
            throw new InvalidOperationException(ExeResources.NoActualMidiPort);

        _connector.SendMidiMessageNow(message);
    }

    public bool IsEnabled()
    {
        return _enabled;
    }

    public void SetEnabled(bool value)
    {
        _enabled = value;
    }

    public QuickControllerAction GetMode()
    {
        return _state;
    }

    /// <summary>
    /// Set the current mode of the quick controller
    /// </summary>
    public void SetMode(QuickControllerAction value)
    {
        // Without the edition the mode never changes and no events fire.
        if (!AppInfo.HasEdition(FeatureFlag.QuickController))
            return;

        if (_state == value)
            return;

        // Switching between two non-passive modes goes through passive first
        if (_state != QuickControllerAction.Passive && value != QuickControllerAction.Passive)
            SetMode(QuickControllerAction.Passive);

        _state = value;

        // Set default value on the way into active
        switch (_state)
        {
            case QuickControllerAction.Active:
            {
                // Only an empty value gets the default, so a digit set just before entry is kept.
                if (GetInput() == string.Empty)
                    SetInput(defaultActiveValue);
                break;
            }

            case QuickControllerAction.Passive:
            {
                SetPlaceholder(string.Empty);
                SetInput(string.Empty);
                // Going Passive also clears the enabled flag.
                SetEnabled(false);
                // Going passive tells any captive callback with null, then unassigns it.
                if (OnCaptiveEnded != null)
                    OnCaptiveEnded(null);
                OnCaptiveEnded = null;
                break;
            }

            case QuickControllerAction.Captive:
            {
                // Captive starts with empty text but keeps the placeholder, which BeginTextInput
                // sets just before switching to this mode.
                SetInput(string.Empty);
                break;
            }
        }

        // Notify
        if (this.OnStateChanged != null)
            this.OnStateChanged();
    }

    public string GetPlaceholder()
    {
        return _currentValuePlaceholderText;
    }

    public void SetPlaceholder(string value)
    {
        // An equal value returns early, so no Notify is sent.
        if (_currentValuePlaceholderText == value)
            return;

        if (!AppInfo.HasEdition(FeatureFlag.QuickController))
            return;

        _currentValuePlaceholderText = value;
        _resolver.Notify("quickController.placeholder");
    }


    public string GetInput()
    {
        return _currentValue;
    }

    /// <summary>
    /// Set the currently displayed value
    /// </summary>
    public void SetInput(string value)
    {
        if (_currentValue == value)
            return;

        if (!AppInfo.HasEdition(FeatureFlag.QuickController))
            return;

        // True when the value switches between empty and non-empty, the only case in which the
        // placeholder variable changes. For example, "" to "1" notifies it, but "1" to "12" does
        // not.
        bool EmptyOrNot = !string.IsNullOrEmpty(_currentValue) != !string.IsNullOrEmpty(value);

        _currentValue = value;
        _resolver.Notify("quickController.text");

        if (EmptyOrNot)
            _resolver.Notify("quickController.placeholder");

        // The captive callback sees every change, including the empty value set on the way to
        // Passive.
        if (OnCaptiveEnded != null)
            OnCaptiveEnded(_currentValue);
    }

    public void AddMidiChannelChanged(Action handler)
    {
        OnMidiChannelChanged += handler;
    }

    public void RemoveMidiChannelChanged(Action handler)
    {
        OnMidiChannelChanged -= handler;
    }

    public int GetMidiChannel()
    {
        return _channel;
    }

    /// <summary>
    /// Expects a zero-based channel. The resolver and OnMidiChannelChanged are notified only when
    /// the value actually changes.
    /// </summary>
    public void SetMidiChannel2(int value)
    {
        if (_channel == value)
            return;

        _channel = value;
        _resolver.Notify("quickController.midiChannel");

        if (OnMidiChannelChanged != null)
            OnMidiChannelChanged();
    }

    public int GetCcNumber()
    {
        return _ccNumber;
    }

    /// <summary>
    /// Set the current CC number
    /// </summary>
    public void SetCcNumber(int value)
    {
        if (_ccNumber == value)
            return;

        _ccNumber = value;
        _resolver.Notify("quickController.ccNumber");
    }

    public int GetNoteVelocity()
    {
        return _noteVelocity;
    }

    /// <summary>
    /// Set the current note velocity
    /// </summary>
    public void SetNoteVelocity2(int value)
    {
        if (_noteVelocity == value)
            return;

        _noteVelocity = value;
        _resolver.Notify("quickController.noteVelocity");
    }



    [Configurable("quickControllerEnterKey")]
    public Command EnterKeyCommand { get; set; }

    [Configurable("quickControllerSpaceKey")]
    public Command SpaceKeyCommand { get; set; }

    [Configurable("quickControllerTabKey")]
    public Command TabKeyCommand { get; set; }

    [Configurable("quickControllerShowMenu")]
    public bool ShowMenu { get; set; }


    /// <summary>
    /// Starts free-text entry. Going Passive first sends null to any earlier callback, clears it
    /// and clears the placeholder, so the new placeholder and callback are set after that step.
    /// Captive then empties the value.
    /// </summary>
    public void BeginTextInput(Action<string> afterEnded, string text)
    {
        SetMode(QuickControllerAction.Passive);
        SetPlaceholder(text);
        OnCaptiveEnded = afterEnded;
        SetMode(QuickControllerAction.Captive);
    }

    /// <summary>
    /// Built once on first call and cached in a static field, so the edition checks run only at
    /// that point. HandleEditKey matches typed letters against the key of each entry.
    /// </summary>
    public static KeyBinding[] GetCommandBindings()
    {
        if (_commands == null)
        {
            var commands = new List<KeyBinding>
            {
                new KeyBinding(Command.None, (char)255, ExeResources.SelectCommand),

                new KeyBinding(Command.RepeatLastCommand, 'Q', ExeResources.CommandRepeatLastCommand),
                new KeyBinding(Command.AssignValue, 'A', ExeResources.CommandAssignValue),
                new KeyBinding(Command.LoadSong, 'S', ExeResources.CommandLoadSong),
                new KeyBinding(Command.LoadState, 'T', ExeResources.CommandLoadState),
                new KeyBinding(Command.LoadPreset, 'U', ExeResources.CommandLoadPreset),
                new KeyBinding(Command.InvokeCustomTriggers, 'G', ExeResources.CommandInvokeCustomTriggers),
                new KeyBinding(Command.SetMidiChannel, 'M', ExeResources.QCSetMidiChannel),
                new KeyBinding(Command.SendProgramChange, 'P', ExeResources.QCSendProgramChange),
                new KeyBinding(Command.SendCCButton, 'B', ExeResources.QCSendCCButton),
                new KeyBinding(Command.ToggleCCSwitch, 'W', ExeResources.ToggleCCSwitch),
                new KeyBinding(Command.SetCCNumber, 'C', ExeResources.QCSetCCNumber),
                new KeyBinding(Command.SendCCValue, 'V', ExeResources.QCSendCCValue),
                new KeyBinding(Command.SetNoteVelocity, 'L', ExeResources.QCSetNoteVelocity),
                new KeyBinding(Command.SendNoteOn, 'N', ExeResources.QCSendNoteOn),
                new KeyBinding(Command.SendNoteOff, 'O', ExeResources.QCSendNoteOff),
                new KeyBinding(Command.SendPitchBend, 'H', ExeResources.QCSendPitchBend),
                new KeyBinding(Command.SendChannelPressure, 'R', ExeResources.QCSendChannelPressure),
                new KeyBinding(Command.SendSongSelect, 'D', ExeResources.QCSendSongSelect),
                new KeyBinding(Command.SetTempo, 'E', ExeResources.QCSetTempo),
                new KeyBinding(Command.SetTimeSignature, 'I', ExeResources.SetTimeSignature),
            };

            // Commands missing from the edition are dropped, so their letters do nothing in Active
            // mode.
            if (!AppInfo.HasEdition(FeatureFlag.CustomTriggers))
                commands.RemoveAll(x => x.command == Command.InvokeCustomTriggers);

            if (!AppInfo.HasEdition(FeatureFlag.States))
            {
                commands.RemoveAll(x => x.command == Command.LoadState);
            }

            _commands = commands.ToArray();
        }

        return _commands;
    }

    /// <summary>
    /// One row of the command table: the command, its uppercase key letter and its display label.
    /// </summary>
    public sealed class KeyBinding
    {
        public Command command;
        public char key;
        public string label;

        public KeyBinding(Command command, char key, string label)
        {
            this.command = command;
            this.key = key;
            this.label = label;
        }
    }

    /// <summary>
    /// The explicit numbers keep each value fixed, whatever the order of the members.
    /// </summary>
    public enum Command
    {
        None = 0,
        RepeatLastCommand = 1,
        AssignValue = 2,
        LoadSong = 3,
        LoadState = 4,
        LoadPreset = 5,
        InvokeCustomTriggers = 6,
        SetMidiChannel = 7,
        SendProgramChange = 8,
        SendCCButton = 9,
        ToggleCCSwitch = 10,
        SetCCNumber = 11,
        SendCCValue = 12,
        SetNoteVelocity = 13,
        SendNoteOn = 14,
        SendNoteOff = 15,
        SendPitchBend = 16,
        SendChannelPressure = 17,
        SetTempo = 18,
        SetTimeSignature = 19,
        SendSongSelect = 20,
    }
}

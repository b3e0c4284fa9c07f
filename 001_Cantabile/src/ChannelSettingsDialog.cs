/*
 * Dialog that edits five integer settings and four on/off flags, laid out in a three-column grid
 * of label, field and optional checkbox. Each field and checkbox sends its change or click to
 * OnChanged, which runs the subscriber list built with AddChanged and RemoveChanged, so listeners
 * hear about each edit while the dialog is still open. Callers fill the controls with the Set
 * methods and read them back with the Get methods. These go straight to the controls, and the
 * dialog keeps no copy of the values.
 */
using GuiKit;
using GuiKit.Forms;
using Cantabile;

sealed class ChannelSettingsDialog : Dialog
{
    /// <summary>
    /// Multicast subscriber list. It stays null until the first AddChanged call.
    /// </summary>
    System.Action _changed;
    IntegerField _maximum;
    IntegerField _range;
    CheckBox _maxRelative;
    IntegerField _curveMin;
    CheckBox _minRelative;
    CheckBox _sendMinMaxWhileHeld;
    IntegerField _smoothing;
    CheckBox _delayAttack;
    IntegerField _delayTimeSamples;

    public ChannelSettingsDialog()
    {
        Title = Strings.NoteVelocityOptionsDialog_Title.Localize();

        var panel = new LinearLayout(GuiKit.Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 5,
            InitSubViews = new View[]
            {
                new GridLayout()
                {
                    // Three columns per row, so each row needs three children. Rows without a
                    // checkbox fill the last cell with an empty label, and the row with the hold
                    // checkbox puts that checkbox where a label would be.
                    Columns = GridMetrics.Repeat(3, -2),
                    ColumnSpacing = 5,
                    RowSpacing = 5,

                    Height = -2,

                    InitSubViews = new View[]
                    {
                        new Label(Strings.MidiLFOControlSourceMaximum.Localize()),
                        _maximum=new OffIntegerField
                        {
                            MinValue = 0,
                            MaxValue = 12,
                            Changed = OnChanged,
                        },
                        new Label(string.Empty),

                        new Label(Strings.MidiLFOControlSourceRange.Localize()),
                        _range = new IntegerField
                        {
                            MinValue = 8,
                            MaxValue = 32,
                            Changed = OnChanged,
                        },
                        _maxRelative = new CheckBox(Strings.MidiLFOControlSourceAddToPlayingNote)
                        {
                            Click = OnChanged,
                        }, 

                        new Label(Strings.SourceNoteVelocitySourceCurveMinimum.Localize()),
                        _curveMin = new IntegerField
                        {
                            MinValue = 8,
                            MaxValue = 32,
                            Changed = OnChanged,
                        },
                        _minRelative = new CheckBox(Strings.MidiLFOControlSourceAddToPlayingNote)
                        {
                            Click = OnChanged,
                        }, 

                        _sendMinMaxWhileHeld = new CheckBox(Strings.SourceNoteVelocitySourceRestrictDuringPluginKey.Localize())
                        {
                            Click = OnChanged,
                        }, 
                        _smoothing = new IntegerField
                        {
                            MinValue = 8,
                            MaxValue = 32,
                            Changed = OnChanged,
                        },
                        _delayAttack = new CheckBox(Strings.SourceNoteVelocitySourceDelayRampAttackTransitions)
                        {
                            Click = OnChanged,
                        }, 

                        new Label(Strings.SourceNoteVelocitySourceDelayTime.Localize()),
                        _delayTimeSamples = new IntegerField
                        {
                            MinValue = 1,
                            MaxValue = 6,
                            Changed = OnChanged,
                        },
                        new Label(string.Empty),
                    }
                },

                new OKCancelButtons(),
            }
        };

        Content = panel;
    }

    public void AddChanged(System.Action value)
    {
        // Combines with the existing handlers. Adding the same handler twice makes it run twice
        // per change.
        _changed += value;
    }

    public void RemoveChanged(System.Action value)
    {
        // Removes one occurrence of the handler. Removing a handler that was never added leaves
        // the list unchanged.
        _changed -= value;
    }

    void OnChanged()
    {
        // The null check covers the case where nobody has subscribed; invoking a null delegate
        // would throw.
        if (_changed != null)
            _changed();
    }

    /// <summary>
    /// Maximum field, configured with MinValue 0 and MaxValue 12; 0 is shown as the no-override
    /// text.
    /// </summary>
    public int GetFirstValue()
    {
        return _maximum.Value;
    }

    public void SetFirstValue(int value)
    {
        _maximum.Value = value;
    }

    /// <summary>
    /// Range field, configured with MinValue 8 and MaxValue 32.
    /// </summary>
    public int GetSecondValue()
    {
        return _range.Value;
    }

    public void SetSecondValue(int value)
    {
        _range.Value = value;
    }

    /// <summary>
    /// Flag one is the add-to-playing-note checkbox at the end of the range row.
    /// </summary>
    public bool GetFirstFlag()
    {
        return _maxRelative.Checked;
    }

    public void SetFirstFlag(bool value)
    {
        _maxRelative.Checked = value;
    }

    /// <summary>
    /// Curve-minimum field, also configured with MinValue 8 and MaxValue 32.
    /// </summary>
    public int GetThirdValue()
    {
        return _curveMin.Value;
    }

    public void SetThirdValue(int value)
    {
        _curveMin.Value = value;
    }

    /// <summary>
    /// Flag two is the add-to-playing-note checkbox at the end of the curve-minimum row.
    /// </summary>
    public bool GetSecondFlag()
    {
        return _minRelative.Checked;
    }

    public void SetSecondFlag(bool value)
    {
        _minRelative.Checked = value;
    }

    /// <summary>
    /// Flag three is the hold checkbox that opens the smoothing row.
    /// </summary>
    public bool GetThirdFlag()
    {
        return _sendMinMaxWhileHeld.Checked;
    }

    public void SetThirdFlag(bool value)
    {
        _sendMinMaxWhileHeld.Checked = value;
    }

    /// <summary>
    /// Smoothing field, configured with MinValue 8 and MaxValue 32.
    /// </summary>
    public int GetFourthValue()
    {
        return _smoothing.Value;
    }

    public void SetFourthValue(int value)
    {
        _smoothing.Value = value;
    }

    /// <summary>
    /// Flag four is the delay checkbox that closes the smoothing row.
    /// </summary>
    public bool GetFourthFlag()
    {
        return _delayAttack.Checked;
    }

    public void SetFourthFlag(bool value)
    {
        _delayAttack.Checked = value;
    }

    /// <summary>
    /// Delay-time field, configured with MinValue 1 and MaxValue 6.
    /// </summary>
    public int GetFifthValue()
    {
        return _delayTimeSamples.Value;
    }

    public void SetFifthValue(int value)
    {
        _delayTimeSamples.Value = value;
    }

    /// <summary>
    /// Integer field for the maximum setting, where the value 0 stands for no override and is shown
    /// as localized text instead of a digit.
    /// </summary>
    sealed class OffIntegerField : IntegerField
    {
        public override string Format(int value)
        {
            // Example: 0 displays the no-override text, while 5 displays "5".
            if (value == 0)
                return Strings.NoteVelocityOptionsDialog_NoOverride.Localize();
            return value.ToString();
        }

        public override bool Parse(string s, out int result)
        {
            // Accepts the no-override text in any letter case as 0, so text produced by Format
            // parses back to 0. Any other text goes to the normal integer parsing.
            if (string.Compare(s, Strings.NoteVelocityOptionsDialog_NoOverride.Localize(), true) == 0)
            {
                result = 0;
                return true;
            }

            return base.Parse(s, out result);
        }

        protected override void OnKillFocus()
        {
            // Writes the current value back through the Value setter when focus leaves the field.
            Value = Value;
        }
    }
}

/*
 * Shows a modal form with two whole-number fields, each limited to 0 through 30000 and seeded from
 * the constructor's first two arguments, plus a check box seeded from the third. OnOK accepts the
 * form only when both fields report IsValid. The caller then reads the results back through
 * GetFirstValue, GetSecondValue and IsOptionChecked.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class IntegerPairDialog : Dialog
{
    /// <summary>
    /// Builds the whole layout in one object initializer. The three fields are assigned inside it,
    /// so they are non-null by the time the constructor returns and the getters below can be
    /// called.
    /// </summary>
    public IntegerPairDialog(int imageWidth, int imageHeight, bool fixedScale)
    {
        base.Title = Localizer.Localize(StringTable2.cca(-1952090860));
        base.Content = new LinearLayout(Orientation.Horizontal)
        {
            Spacing = 10.0,
            Padding = new EdgeInsets(10.0),
            InitSubViews = new View[]
            {
                new LinearLayout(Orientation.Vertical)
                {
                    Spacing = 10.0,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize(StringTable2.cca(-1952090817)))
                        {
                            MarginBottom = -7.0
                        },
                        new LinearLayout(Orientation.Horizontal)
                        {
                            Spacing = 10.0,
                            InitSubViews = new View[]
                            {
                                (this.firstValueField = new IntegerField
                                {
                                    MinValue = new int?(0),
                                    MaxValue = new int?(30000),
                                    Value = imageWidth
                                }),
                                new Label(StringTable2.cca(-1952090672))
                            }
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952090625)))
                        {
                            MarginBottom = -7.0
                        },
                        new LinearLayout(Orientation.Horizontal)
                        {
                            Spacing = 10.0,
                            InitSubViews = new View[]
                            {
                                (this.secondValueField = new IntegerField
                                {
                                    MinValue = new int?(0),
                                    MaxValue = new int?(30000),
                                    Value = imageHeight
                                }),
                                new Label(StringTable2.cca(-1952090672))
                            }
                        },
                        (this.optionCheckBox = new CheckBox(StringTable2.cca(-1952090735))
                        {
                            Checked = fixedScale
                        })
                    }
                },
                new OKCancelButtons(Orientation.Vertical)
            }
        };
    }

    public override void OnOK()
    {
        // When either field reports IsValid as false, a localized error is shown and base.OnOK is
        // not called, so the OK action does not complete until both fields pass.
        if (!this.firstValueField.IsValid || !this.secondValueField.IsValid)
        {
            MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952090716)));
        }
        else
        {
            base.OnOK();
        }
    }

    /// <summary>
    /// Returns the field's current Value. Read it after OnOK has accepted the form, since before
    /// that the value has not been checked with IsValid.
    /// </summary>
    public int GetFirstValue()
    {
        return this.firstValueField.Value;
    }

    public int GetSecondValue()
    {
        return this.secondValueField.Value;
    }

    public bool IsOptionChecked()
    {
        return this.optionCheckBox.Checked;
    }

    /// <summary>
    /// These are set during construction and kept for the dialog's lifetime. OnOK and the getters
    /// read them.
    /// </summary>
    private GuiKit.Forms.IntegerField firstValueField;
    private GuiKit.Forms.IntegerField secondValueField;
    private GuiKit.Forms.CheckBox optionCheckBox;
}

/*
 * Shows a dialog where the user picks one of two radio choices and enters a frame rate. The
 * constructor builds the layout, keeps the radio row and the frame-rate control in fields, and
 * then seeds both from its arguments. Callers read the outcome afterwards through
 * IsFirstChoiceSelected and GetSelectedValue.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class ModeChoiceDialog : Dialog
{
    ViewGroup _radioGroup;
    BankSelectControl _frameRateControl;

    public ModeChoiceDialog(bool enableUseDefault, int initialFrameRate)
    {
        Title = Localizer.Localize(Resources.Strings.SetFrameRate.DialogTitle);

        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 10,
            InitSubViews = new View[]
            {
                // Radio buttons for use specific/user default
                (_radioGroup=new LinearLayout(Orientation.Horizontal){
                    RadioGroup=true,
                    Spacing=5,
                    InitSubViews = new View[]
                    {
                        new Label(Resources.Strings.SetFrameRate.UseLabel),
                        new RadioButton(Resources.Strings.SetFrameRate.UseDefault){Width=50},
                        new RadioButton(Resources.Strings.SetFrameRate.UseSpecific){Width=-2, Enabled=enableUseDefault},
                    }
                }),


                new LinearLayout(Orientation.Horizontal){Spacing=5, InitSubViews = new View[]{

                    new Label(Resources.Strings.SetFrameRate.FrameRateLabel),

                    (_frameRateControl=new BankSelectControl(){ Width=100 }),

                }},

                new OKCancelButtons(Orientation.Horizontal),
            },
        };

        // When enableUseDefault is false, the frame-rate control starts at 0 and initialFrameRate
        // is ignored.
        _frameRateControl.SetValue(enableUseDefault ? initialFrameRate : 0);

        // The radio selection can only be set after the layout exists, because _radioGroup is
        // assigned inside the initializer above.
        if (enableUseDefault)
            _radioGroup.SelectedRadioIndex = 1;
        else
            _radioGroup.SelectedRadioIndex = 0;
    }

    public bool IsFirstChoiceSelected()
    {
        return _radioGroup.SelectedRadioIndex == 0;
    }

    public int GetSelectedValue()
    {
        return _frameRateControl.GetValue();
    }

    /// <summary>
    /// Adds nothing to the base OK handling; callers read the chosen values from the dialog
    /// afterwards.
    /// </summary>
    public override void OnOK()
    {
        base.OnOK();
    }
}

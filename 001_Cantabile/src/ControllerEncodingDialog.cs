/*
 * Dialog that edits a ParameterBinding's controller encoding and relative scaling. The constructor
 * offers five encodings and shows the scaling as a percentage. OnOK writes both back after the
 * base OK handling. OnChanged disables the speed controls for the two absolute encodings.
 */
using Cantabile;
using GuiKit;
using GuiKit.Forms;

internal sealed class ControllerEncodingDialog : Dialog
{
    ParameterBinding m_item;
    ComboBox<ControllerEncoding> m_cbMidiEncoding;
    Label m_lblSpeed;
    DoubleField m_speedValue;

    public ControllerEncodingDialog(ParameterBinding item)
    {
        Title = StringTable2.Get(-1952099503);
        m_item = item;

        LinearLayout panel = new LinearLayout(Orientation.Vertical) { Padding = new EdgeInsets(10), Spacing = 8 };
        panel.InitSubViews = new View[]
        {
            new Label(StringTable2.Get(-1952099460)),
            m_cbMidiEncoding = new ComboBox<ControllerEncoding> { Width = 230, FormatItem = x=>ParameterBinding.GetEncodingName(x), LoadItems = new ControllerEncoding[]
            {
                ControllerEncoding.Absolute,
                ControllerEncoding.AbsoluteWithJumpPrevention,
                ControllerEncoding.RelativeMode1,
                ControllerEncoding.RelativeMode2,
                ControllerEncoding.RelativeMode3
            }, SelectedItem = item.GetControllerEncoding(), SelectionChanged = OnChanged },
            m_lblSpeed = new Label(Localizer.Localize(StringTable2.Get(-1952099473))),
            m_speedValue = new DoubleField { Width = 120, Value = item.GetRelativeScaling() * 100.0f },
            new OKCancelButtons(Orientation.Horizontal),
        };
        Content = panel;
        // Called once after the content is built, so the speed controls start in the state the
        // current encoding calls for.
        OnChanged();
    }

    public override void OnOK()
    {
        base.OnOK();
        m_item.SetControllerEncoding(m_cbMidiEncoding.SelectedItem);

        // Converts the percentage back to a factor, so an entry of 150 is stored as 1.5; it is
        // saved even while the field is disabled.
        m_item.SetRelativeScaling((float)(m_speedValue.Value / 100.0f));
    }

    void OnChanged()
    {
        var m = m_cbMidiEncoding.SelectedItem;
        bool bAbsolute = m == ControllerEncoding.Absolute || m == ControllerEncoding.AbsoluteWithJumpPrevention;
        m_lblSpeed.Enabled = !bAbsolute;
        m_speedValue.Enabled = !bAbsolute;
    }
}

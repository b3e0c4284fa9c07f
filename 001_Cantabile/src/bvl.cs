using System;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

/// <summary>
/// Edits the SysEx message a binding sends: the pattern text, with the bytes it gives for the
/// binding's current value shown below it. OK is refused while the pattern does not build.
/// </summary>
internal sealed class bvl : Dialog
{
    readonly object _value;
    readonly TextField _pattern;
    readonly Label _preview;

    public bvl(object currentValue, string sysExData)
    {
        _value = currentValue;
        Title = Localizer.Localize("#SysExMessage");

        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                (_pattern = new TextField { Text = sysExData ?? string.Empty, Width = 400, Changed = UpdatePreview }),
                (_preview = new Label(string.Empty) { Width = -1 }),
                new OKCancelButtons(Orientation.Horizontal),
            }
        };
        UpdatePreview();
    }

    /// <summary>
    /// The edited pattern.
    /// </summary>
    public string GetPattern()
    {
        return _pattern.Text;
    }

    byte[] Build(out string error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(_pattern.Text))
            return new byte[0];
        try
        {
            var values = new LayeredSettings();
            values.SetValue(StringTable2.Get(-1952087653), _value);
            return new ByteSequenceBuilder(_pattern.Text).Build(values);
        }
        catch (Exception x)
        {
            error = x.Message;
            return null;
        }
    }

    void UpdatePreview()
    {
        string error;
        var bytes = Build(out error);
        _preview.Text = bytes == null ? error : string.Join(" ", bytes.Select(b => b.ToString("X2")));
    }

    public override void OnOK()
    {
        string error;
        if (Build(out error) == null)
        {
            MessageBox.Error(error);
            return;
        }
        base.OnOK();
    }
}

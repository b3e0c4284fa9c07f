/*
 * Shows a small dialog in which the user enters a whole number between 30 and 300. The caller
 * passes the starting value to SetValue, shows the dialog, and reads GetValue afterwards. OnOK
 * stores the field's value only when it is in range, so after Cancel GetValue still returns the
 * value last given to SetValue.
 */
using GuiKit.Forms;
using GuiKit;

public sealed class IntegerInputDialog2 : Dialog
{
    IntegerField _region;
    /// <summary>
    /// Returned by GetValue. It changes only in SetValue and on an accepted OK.
    /// </summary>
    int _resultRegion;

    public IntegerInputDialog2()
    {
        Title = StringTable2.cca(-1952064580);

        var layout = new LinearLayout()
        {
            Padding = new EdgeInsets(10),
            Spacing = 10,
            InitSubViews = new View[]
            {
                new LinearLayout(GuiKit.Orientation.Horizontal) 
                { 
                    Spacing = 5,
                    InitSubViews = new View[]
                    {
                        new Label(StringTable2.cca(-1952097501)),
                        (_region = new IntegerField() { Width = 60, MinValue = 30, MaxValue = 300 })
                    }
                },
                new OKCancelButtons()
            }
        };
        Content = layout;
    }

    public int GetValue()
    {
        return _resultRegion;
    }

    public void SetValue(int value)
    {
        _resultRegion = value;
        // Sets both the stored result and the visible field, so Cancel returns the same number the
        // field first showed.
        _region.Value = value;
    }

    public override void OnOK()
    {
        // An entry outside the range keeps the dialog open with an error.
        if (!_region.IsValid)
        {
            MessageBox.Error(string.Format(Localizer.Localize(StringTable2.Get(-1951932455)), _region.MinValue, _region.MaxValue));
            return;
        }

        // The value is stored before base.OnOK, so it is already in place when the dialog closes
        // with OK.
        _resultRegion = _region.Value;
        base.OnOK();
    }
}

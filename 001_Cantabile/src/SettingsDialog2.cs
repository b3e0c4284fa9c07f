/*
 * Modal form for a name, a bank-select value and two check boxes, with a title that differs for a
 * new or an existing item. Callers fill it with the setters, attach Confirmed, and read the
 * getters afterwards. OnOK refuses a blank name and calls Confirmed before the dialog closes.
 */
using System;
using GuiKit;
using GuiKit.Forms;

public sealed class SettingsDialog2 : Dialog
{
    public Action Confirmed;

    public SettingsDialog2(bool isNew)
    {
        Title = isNew ? Localizer.Localize(StringTable2.Get(-1952090598)) : Localizer.Localize(StringTable2.Get(-1952090517));

        var vl = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 5,
            InitSubViews = new View[] {
                new Label(Localizer.Localize(StringTable2.Get(-1952100628))),
                _nameField = new TextField{ MinWidth = 240},
                new Label(Localizer.Localize(StringTable2.Get(-1952090614))),
                _bankSelect = new BankSelectControl(),
                _firstCheckBox = new CheckBox(StringTable2.Get(-1952090576)) { MarginTop = 3 },
                _secondCheckBox = new CheckBox(StringTable2.Get(-1952090422)) { MarginTop = -5 },
                new OKCancelButtons(Orientation.Horizontal)
            }
        };

        Content = vl;
    }

    public override void OnOK()
    {
        try
        {
            // A name made only of whitespace counts as blank.
            if (string.IsNullOrWhiteSpace(GetName()))
                throw new InvalidOperationException(StringTable2.Get(-1952091270));

            // Confirmed runs before base.OnOK, so the dialog closes only when Confirmed returns
            // without throwing.
            Confirmed();
            base.OnOK();
        }
        catch (Exception x)
        {
            // Any exception, from the name check or from Confirmed, keeps the dialog open, moves
            // focus to the name field and shows the exception message.
            _nameField.TakeFocus();
            MessageBox.Error(x.Message);
        }
    }

    public string GetName()
    {
        return _nameField.Text;
    }

    public void SetName(string value)
    {
        _nameField.Text = value;
    }

    public int GetCount()
    {
        // The count is whatever value the bank-select control holds.
        return _bankSelect.GetValue();
    }

    public void SetCount(int value)
    {
        _bankSelect.SetValue(value);
    }

    public bool IsFirstChecked()
    {
        return _firstCheckBox.Checked;
    }

    public void SetFirstChecked(bool value)
    {
        _firstCheckBox.Checked = value;
    }

    public bool IsSecondChecked()
    {
        return _secondCheckBox.Checked;
    }

    public void SetSecondChecked(bool value)
    {
        _secondCheckBox.Checked = value;
    }


    TextField _nameField;
    BankSelectControl _bankSelect;
    CheckBox _firstCheckBox;
    CheckBox _secondCheckBox;
}

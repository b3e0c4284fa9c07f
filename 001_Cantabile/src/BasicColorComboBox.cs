/*
 * Combo box over BasicColor values whose items are indices into BasicColorLabels.ColorNames, shown
 * by their localized names, while Auto is shown by a label string that can be replaced.
 */
using System;
using System.Linq;
using GuiKit.Forms;

internal sealed class BasicColorComboBox : ComboBox<Cantabile.BasicColor>
{
    private string _autoString = Localizer.Localize(Strings.BasicColorNames_Auto);

    public BasicColorComboBox()
    {
        Items.AddRange(Enumerable.Range(0, BasicColorLabels.ColorNames.Length).Select(x => (Cantabile.BasicColor)x));
    }

    public override string OnFormatItem(Cantabile.BasicColor item)
    {
        if (item == Cantabile.BasicColor.Auto)
            return _autoString;

        return BasicColorLabels.ColorNames[(int)item];
    }

    public string GetAutoLabel()
    {
        return _autoString;
    }

    public void SetAutoLabel(string value)
    {
        _autoString = value;
        // Rebuilds the items: a null label keeps only indices 0 to Length-1, and any other value
        // puts -1 cast to BasicColor in front, giving Length+1 items.
        Items.Clear();
        if (_autoString == null)
        {
            Items.AddRange(Enumerable.Range(0, BasicColorLabels.ColorNames.Length).Select(x => (Cantabile.BasicColor)x));
        }
        else
        {
            Items.AddRange(
                Enumerable.Range(-1, BasicColorLabels.ColorNames.Length + 1)
                    .Select(x => (Cantabile.BasicColor)x)
                );
        }
    }
}

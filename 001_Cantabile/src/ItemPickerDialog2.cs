/*
 * Shows a resizable dialog listing entries of a NativeSession by index and returns the chosen
 * index. Rows are indices 0 to GetLatency()-1, each formatted with a 1-based number and GetLabel.
 * Double-clicking a row acts as pressing OK.
 */
using GuiKit;
using GuiKit.Forms;
using System.Linq;

public sealed class ItemPickerDialog2 : Dialog
{
    NativeSession m_setlist;
    GuiKit.Forms.ListBox<int> m_listbox;

    public ItemPickerDialog2(NativeSession setlist, int initialSelect)
    {
        m_setlist = setlist;

        Title = Localizer.Localize(StringTable2.Get(-1952100036));
        Resizeable = true;

        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 5,
            InitSubViews =
            {
                (m_listbox = new GuiKit.Forms.ListBox<int>()
                {
                    Width = -1,
                    Height = -1,
                    MinHeight = 180,
                    MinWidth = 300,
                    FormatItem = (i)=>string.Format(StringTable2.Get(-1952078601), i+1, m_setlist.GetLabel(i)),
                    LoadItems = Enumerable.Range(0, m_setlist.GetLatency()),
                    DoubleClick = ()=>OnOK()
                }),
                new OKCancelButtons(),
            }
        };

        // Set after the list is built, so the index refers to rows that LoadItems has already
        // supplied.
        m_listbox.SelectedItem = initialSelect;
    }

    public int GetSelectedItem()
    {
        return m_listbox.SelectedItem;
    }

    public override void OnOK()
    {
        // With no selection (negative index), OK is ignored and the dialog stays open.
        if (m_listbox.SelectedItem < 0)
            return;

        base.OnOK();
    }
}

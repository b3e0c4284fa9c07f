/*
 * A resizable dialog that lists connection items with checkboxes; every item starts checked.
 * m_Checked follows the checkbox state as the user toggles it. On OK, the unchecked items are
 * removed in place from the list the caller passed in. The items left are then handed to
 * ConnectionCollector.RemoveConnections. Only OnOK changes the list.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.Collections.Generic;

public sealed class ItemSelectionDialog2 : GuiKit.Dialog
{
    private RackDocument m_rm;
    private List<ConnectionItem> m_Items;
    private ListView<ConnectionItem> m_lb;
    private HashSet<ConnectionItem> m_Checked;

    public ItemSelectionDialog2(RackDocument rm, List<ConnectionItem> items)
    {
        this.m_rm = rm;
        this.m_Items = items;
        // The set is seeded from the list, so every item is checked when the dialog opens.
        this.m_Checked = new HashSet<ConnectionItem>(items);
        base.Resizeable = true;
        base.Title = Localizer.Localize("DialogTitle");
        ListView<ConnectionItem> view = new ListView<ConnectionItem>();
        view.HasCheckBoxes = true;
        view.Width = -1.0;
        view.Height = -1.0;
        view.MinHeight = 180.0;
        view.MinWidth = 380.0;
        view.MultiSelect = true;
        view.LoadColumns = new ListViewColumn[] { new ListViewColumn("DialogLblColumn1", 150.0, 0, Gravity.Left), new ListViewColumn("DialogLblColumn2", 150.0, 1, Gravity.Left) };
        // Column 0 shows the item's endpoint name and column 1 the item's own Name.
        view.FormatItem = (item, col) => (col == 0) ? item.GetEndpoint().ReadName() : item.Name;
        view.GetItemCheck = new Func<ConnectionItem, bool?>(this.lb_GetItemCheck);
        view.SetItemCheck = delegate (ConnectionItem item, bool check) {
            if (check)
            {
                this.m_Checked.Add(item);
            }
            else
            {
                this.m_Checked.Remove(item);
            }
        };
        view.LoadItems = this.m_Items;
        this.m_lb = view;
        base.Content = new LinearLayout(Orientation.Vertical) { 
            Padding = new EdgeInsets(10.0), 
            Spacing = 5.0, 
            InitSubViews = new View[] { new GuiKit.Forms.Label("DialogLblInfo"), view, new OKCancelButtons(Orientation.Horizontal) }
        };
    }

    private bool? lb_GetItemCheck(ConnectionItem item) => 
        new bool?(this.m_Checked.Contains(item));

    public override void OnOK()
    {
        // The caller's own list is filtered, so after OK the caller holds only the checked items.
        this.m_Items.RemoveAll(x => !this.m_Checked.Contains(x));
        ConnectionCollector.RemoveConnections(this.m_Items);
        base.OnOK();
    }
}

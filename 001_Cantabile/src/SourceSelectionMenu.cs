/*
 * Builds a menu listing every playlist item, followed by an entry that creates a new item. Picking
 * either one assigns the given bindings to that item in the list.
 */
using System.Collections.Generic;
using System.Linq;
using GuiKit;

public sealed class SourceSelectionMenu : Menu
{
    private ItemList _list;
    private IEnumerable<ParameterBinding> _bindings;

    public SourceSelectionMenu(ItemList list, IEnumerable<ParameterBinding> bindings)
        : base(Localizer.Localize(StringTable2.Get(-1952129709)))
    {
        _list = list;
        _bindings = bindings;

        foreach (PlaylistItem item in list.GetItems())
        {
            Items.Add(new MappingMenuItem(item));
        }

        // The separator is added only when at least one item is listed.
        if (list.GetItems().Any())
            Items.Add(new MenuSeparator());

        Items.Add(new MenuItem(Localizer.Localize(StringTable2.Get(-1952129665)), (string)null) { Clicked = OnAddClicked });
    }

    private void OnAddClicked(MenuItem menuItem)
    {
        // A cancelled dialog returns null, and then nothing changes.
        PlaylistItem item = ActionsPanel.ShowAddDialog();
        if (item == null)
            return;

        // The insert and the assignment are wrapped in one undo batch, whose label differs when
        // more than one binding is involved.
        _list.GetUndoManager().BeginBatch(_bindings.Count() > 1 ? Localizer.Localize(StringTable2.Get(-1952085291)) : Localizer.Localize(StringTable2.Get(-1952129688)));
        _list.Insert(-1, item);
        _list.AssignBindings(_bindings, item, -1);
        _list.GetUndoManager().EndBatch();
    }

    public override void OnContainedItemClicked(MenuItem menuItem)
    {
        // Only mapping entries assign here; the add entry is handled by its own Clicked handler.
        var mappingItem = menuItem as MappingMenuItem;
        if (mappingItem != null)
            _list.AssignBindings(_bindings, mappingItem.GetMapping(), -1);
    }
}

/*
 * Drives a text list shown in a popup. Item text, click action and items pass through to the
 * wrapped list view, while the selected index is stored here between showings. ShowPopup builds a
 * new popup seeded with that index and tracks it, then stores the popup's final item and drops the
 * popup.
 */
using System;
using System.Collections.Generic;
using GuiKit;

internal sealed class PopupListSelector<T>
{
    string _filterText;
    GuiKit.Composited.View _anchorView;
    int _selectedIndex;
    TextListView<T> _listView;
    ListPopup _popup;

    public PopupListSelector()
    {
        _listView = new TextListView<T>();
    }

    public Func<T, string> GetItemText()
    {
        return _listView.TextSelector;
    }

    public void SetItemText(Func<T, string> value)
    {
        _listView.TextSelector = value;
    }

    public Action<T> GetItemAction()
    {
        return _listView.ItemClickHandler;
    }

    public void SetItemAction(Action<T> value)
    {
        _listView.ItemClickHandler = value;
    }

    public ObservableList<T> GetItems()
    {
        return _listView.Items;
    }

    public void AddItems(IEnumerable<T> items)
    {
        GetItems().AddRange(items);
    }

    public string GetFilterText()
    {
        return _filterText;
    }

    public void SetFilterText(string value)
    {
        _filterText = value;
    }

    public void SelectItem(T item)
    {
        // An item that is not in the list gives -1, which reads back as no selection.
        SetSelectedIndex(GetItems().IndexOf(item));
    }

    public T GetSelectedItem()
    {
        if (GetSelectedIndex() >= 0)
            return GetItems()[GetSelectedIndex()];
        return default(T);
    }

    public int GetSelectedIndex()
    {
        // While a popup exists, the popup's live position is used instead of the stored index.
        if (_popup == null)
            return _selectedIndex;
        return _popup.GetCurrentItem();
    }

    public void SetSelectedIndex(int value)
    {
        _selectedIndex = value;
    }

    public GuiKit.Composited.View GetAnchorView()
    {
        return _anchorView;
    }

    public void SetAnchorView(GuiKit.Composited.View value)
    {
        _anchorView = value;
    }

    public void ShowPopup(GuiKit.Composited.View anchor, Gravity gravity)
    {
        _popup = new ListPopup(GetFilterText(), _listView);
        _popup.SetSelectedIndex(_selectedIndex < 0 ? -1 : _selectedIndex);
        // The header is the stored anchor view, which is separate from the anchor the popup is
        // positioned against.
        _popup.SetHeaderView(GetAnchorView());
        _popup.Anchor(anchor, gravity);
        _popup.Track();
        _selectedIndex = _popup.GetCurrentItem();
        _popup = null;
    }

    public void HidePopup()
    {
        // This only has an effect while ShowPopup sits between creating and dropping the popup.
        if (_popup != null)
            _popup.EndTrack(0);
    }
}

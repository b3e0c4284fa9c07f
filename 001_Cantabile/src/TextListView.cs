/*
 * A list provider that shows each item as a highlight label in rows of height 22, taking the text
 * from TextSelector or ToString. A click goes to ItemClickHandler through OnItemSelected. When
 * ClosesPopupOnClick is set, which the constructor does, the click first ends any containing
 * popup.
 */
using GuiKit;
using GuiKit.Composited;
using System;

internal class TextListView<T> : ManagedListViewProvider<T>
{
    public Func<T, string> TextSelector;
    public Action<T> ItemClickHandler;
    private bool _ClosesPopupOnClick;

    public TextListView()
    {
        RowHeight = 22;
        SetClosesPopupOnClick(true);
    }

    public override View GetItemView(T item)
    {
        // Labels are recycled from the list, so the text must be set on every call.
        var label = List.GetReusableView<HighlightLabel>();
        if (label == null)
            label = new HighlightLabel();

        label.Text = GetItemText(item);
        return label;
    }

    public virtual string GetItemText(T item)
    {
        if (TextSelector != null)
            return TextSelector(item);

        // With no TextSelector, a null item throws NullReferenceException.
        return item.ToString();
    }

    public virtual void OnItemSelected(T item)
    {
        if (ItemClickHandler != null)
            ItemClickHandler(item);
    }

    public override void OnItemClicked(T item, PointerKind kind)
    {
        if (ClosesPopupOnClick())
        {
            // A touch is replayed 0.2 seconds later as a mouse click, so both the popup close and
            // the selection happen on that later call; with closing off, a touch selects at once.
            if (kind == PointerKind.Touch)
            {
                Timer.OneShot(0.2, () => OnItemClicked(item, PointerKind.Mouse));
                return;
            }

            var popup = List.ContainingWindow as Popup;
            if (popup != null)
                popup.EndTrack(0);
        }

        OnItemSelected(item);
    }

    public bool ClosesPopupOnClick()
    {
        return _ClosesPopupOnClick;
    }

    public void SetClosesPopupOnClick(bool value)
    {
        _ClosesPopupOnClick = value;
    }
}
